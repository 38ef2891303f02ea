/*
 * Adapts log4net to the SDK's ILogger interface and maps each level to the log4net call of the
 * same level. The first instance built in an application domain configures log4net once for that
 * domain. It sets the SIMSSERVICESMANAGER_LOGFOLDER environment variable to the host log folder
 * and then loads the XML configuration.
 */
using System;
using log4net;
using log4net.Config;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.FileSystem.Interfaces;

namespace SimsServiceHost.Loader.Logging
{
    public class Log4NetAdapter : ILogger
    {
        /// <summary>
        /// This field is static, so each new instance overwrites it. Setup uses the provider stored
        /// by the constructor that calls it.
        /// </summary>
        private static IFileSystemProvider _fileSystemProvider;
        private readonly ILog _logger;
        /// <summary>
        /// Static, so only the first instance constructed in a domain runs Setup, and later
        /// instances skip it.
        /// </summary>
        private static bool _hasFiredFirstTimeSetup;

        public Log4NetAdapter(IFileSystemProvider fileSystemProvider)
        {
            _fileSystemProvider = fileSystemProvider;
            // The logger is named after the runtime type, so a subclass logs under its own name.
            _logger = LogManager.GetLogger(GetType());

            if (_hasFiredFirstTimeSetup.Equals(false))
            {
                Setup();
                _hasFiredFirstTimeSetup = true;
            }
        }

        private static void Setup()
        {
            var hostLogFolder = _fileSystemProvider.LogFolder;
            // The variable must be set before Configure runs, because Configure reads the
            // configuration that may refer to it.
            Environment.SetEnvironmentVariable("SIMSSERVICESMANAGER_LOGFOLDER", hostLogFolder);
            XmlConfigurator.Configure();
        }

        public void Debug(string message)
        {
            _logger.Debug(message);
        }

        public void Debug(string message, Exception exception)
        {
            _logger.Debug(message, exception);
        }

        public void Information(string message)
        {
            _logger.Info(message);
        }

        public void Information(string message, Exception exception)
        {
            _logger.Info(message, exception);
        }

        public void Warning(string message)
        {
            _logger.Warn(message);
        }

        public void Warning(string message, Exception exception)
        {
            _logger.Warn(message, exception);
        }

        public void Error(string message)
        {
            _logger.Error(message);
        }

        public void Error(string message, Exception exception)
        {
            _logger.Error(message, exception);
        }
    }
}
