/*
 * Writes log lines through log4net to one file per folder and name, rolled by date. The first
 * logger for a file builds a separate log4net repository keyed by that file's full path. Later
 * loggers for the same path reuse that repository, so all loggers of one file share one appender.
 * Each ILogger method forwards straight to the matching log4net level, with Information going to
 * Info and Warning to Warn.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace SimsService.Log4Net
{
    /// <summary>
    /// Logs to {logFolder}\{name}.log, rolled by date; the name is the AppDomain's (a runner names its domain
    /// after the package). The file is opened only while writing, so several domains can share it.
    /// </summary>
    public class Log4NetLogger : Logging.ILogger
    {
        /// <summary>
        /// Guards the check-and-create of repositories within this domain, so two constructors
        /// racing on one new path do not both call CreateRepository for it.
        /// </summary>
        private static readonly object Sync = new object();
        private readonly ILog _logger;

        public Log4NetLogger(string logFolder)
            : this(logFolder, AppDomain.CurrentDomain.FriendlyName)
        {
        }

        internal Log4NetLogger(string logFolder, string name)
        {
            // The full path is the repository key, so relative and absolute spellings of one
            // folder reach the same repository; for example, folder C:\Logs and name Sims give
            // C:\Logs\Sims.log.
            var file = Path.GetFullPath(Path.Combine(logFolder, name + ".log"));
            lock (Sync)
            {
                if (LogManager.GetAllRepositories().All(r => r.Name != file))
                {
                    CreateRepository(file);
                }
            }

            // The logger's name is the plain name, which the %logger column shows; the repository,
            // found by file path, decides where lines are written.
            _logger = LogManager.GetLogger(file, name);
        }

        private static void CreateRepository(string file)
        {
            var hierarchy = (Hierarchy)LogManager.CreateRepository(file);
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            var appender = new RollingFileAppender
            {
                File = file,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = ".yyyy-MM-dd",
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            // The layout and appender take their settings only after ActivateOptions; without it
            // the file would not be opened with the properties set above.
            appender.ActivateOptions();
            hierarchy.Root.AddAppender(appender);
            // Level.All on the root lets Debug lines through, and Configured marks the repository
            // as set up so log4net writes to it.
            hierarchy.Root.Level = Level.All;
            hierarchy.Configured = true;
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
