/*
 * Reads and writes the ProxySettings section of the settings XML file and applies saved settings
 * to the process. Get parses the server, the port and optional credentials, decrypting the
 * credentials. Whenever Get fails, it logs the error, asks the generator to create the settings
 * file and returns the generator's default proxy settings. Save inserts, replaces or removes the
 * section, and configures the web proxy only after the file update succeeds. The settings path is
 * fixed when the object is built.
 */
using System;
using System.Xml.Linq;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Crypto;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Models;
using System.Linq;
using System.Collections.Generic;

namespace SimsServiceHost.Common.Proxy
{
    public class ProxyProvider : IProxyProvider
    {
        private readonly ILogger _logger;
        private readonly IProxySetter _proxySetter;
        private readonly string _settingsFilePath;
        private readonly ISettingsFileGenerator _settingsFileGenerator;
        private readonly ICryptoProvider _cryptoProvider;
        private readonly ICryptoHelper _cryptoHelper;
        private const string ProxyElementName = "ProxySettings";
        private const string ServerNodeName = "ServerName";
        private const string PortNodeName = "Port";
        private const string UsernameNodeName = "UserName";
        private const string PasswordNodeName = "Password";
        private const string ReadingProxySettingsErrorMessageForLog = "Error reading proxy settings from settings.xml, using system default.";
        private const string SavingProxySettingsErrorMessage = "Error saving proxy information to settings xml.";
        private const string SavingProxySettingsErrorMessageForLog = "Error saving and setting proxy settings from settings.xml,will continue to use system default.";

        public ProxyProvider(ILogger logger, IProxySetter proxySetter, IFileSystemProvider fileSystemProvider, ISettingsFileGenerator settingsFileGenerator, ICryptoProvider cryptoProvider, ICryptoHelper cryptoHelper)
        {
            _logger = logger;
            _proxySetter = proxySetter;
            _settingsFileGenerator = settingsFileGenerator;
            _cryptoProvider = cryptoProvider;
            _cryptoHelper = cryptoHelper;
            _settingsFilePath = fileSystemProvider.SettingsFilePath;
        }

        ProxySettings IProxyProvider.Get()
        {
            return Get(null);
        }

        ProxySettings IProxyProvider.Get(XDocument document)
        {
            return Get(document);
        }

        private ProxySettings Get(XDocument document)
        {
            // The generator's ProxySettings is what gets returned when the section is absent or
            // reading fails.
            var result = _settingsFileGenerator.ProxySettings;
            try
            {
                var shouldPersist = false;

                //Fall back to default proxy settings if load of proxy settings fail
                var settingsXml = document ?? XDocument.Load(_settingsFilePath);
                // A passed-in document is used instead of the file; a document with no root throws
                // InvalidOperationException, which is handled below like any other read error.
                var proxyNodes = GetRootElement(settingsXml).Element(ProxyElementName);
                if (proxyNodes == null) return result;

                // ServerName and Port must both exist and Port must parse as an int, e.g.
                // <Port>8080</Port> gives 8080; otherwise control goes to the fallback.
                result = new ProxySettings
                {
                    ProxyServerName = proxyNodes.Element(ServerNodeName).Value,
                    ProxyPort = int.Parse(proxyNodes.Element(PortNodeName).Value)
                };

                // Credentials are read only when UserName exists, and Password is then required
                // too; Decrypt is applied even when the values are not reported as encrypted.
                if (proxyNodes.Element(UsernameNodeName) != null)
                {
                    if (!AreProxyCredentialsEncrypted(proxyNodes)) shouldPersist = true;
                    result.ProxyUsername = _cryptoProvider.Decrypt(proxyNodes.Element(UsernameNodeName).Value);
                    result.ProxyPassword = _cryptoProvider.Decrypt(proxyNodes.Element(PasswordNodeName).Value);
                }

                // A passed-in document is also saved to the settings path here, overwriting the
                // file on disk.
                if (shouldPersist) settingsXml.Save(_settingsFilePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ReadingProxySettingsErrorMessageForLog, ex);
                // The generator does nothing if the file exists, so this only recreates a missing
                // file.
                _settingsFileGenerator.CreateSettingsFile();
            }
            return result;
        }

        ValidationResult IProxyProvider.Save(ProxySettings proxySettings)
        {
            // The load happens outside the try, so a missing or malformed file throws to the
            // caller instead of producing a failed ValidationResult.
            var settingsXml = XDocument.Load(_settingsFilePath);

            var rootElement = GetRootElement(settingsXml);
            var proxyElement = rootElement.Element(ProxyElementName);
            var packageAutoInstallAndUpdateElement = rootElement.Element("PackageAutoInstallAndUpdate");
            try
            {
                // Existence is checked by loading the file a second time rather than by testing
                // proxyElement.
                bool shouldReplace = DoesProxyElementExistInSettingsXml();
                if (proxySettings.UseProxySettings)
                {
                    var proxySettingsXml = GenerateProxySettingsXml(proxySettings);
                    if (shouldReplace)
                    {
                        proxyElement.ReplaceWith(proxySettingsXml);
                    }
                    else
                    {
                        // A new section goes right after PackageAutoInstallAndUpdate; if that
                        // element is absent, this throws and is reported as a save error.
                        packageAutoInstallAndUpdateElement.AddAfterSelf(proxySettingsXml);
                    }

                    settingsXml.Save(_settingsFilePath);
                }
                else
                {
                    // Turning proxy use off removes an existing section through a separate load
                    // and save; with no section, the file is not touched.
                    if (shouldReplace)
                        RemoveProxySettings();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(SavingProxySettingsErrorMessageForLog, ex);
                return new ValidationResult(new List<ValidationError>()
                {
                    new ValidationError(SavingProxySettingsErrorMessage)
                });
            }

            // This is reached only after a successful file update, so a failed save leaves the
            // current process proxy unchanged.
            _proxySetter.ConfigureWebProxy(proxySettings);
            return new ValidationResult(Enumerable.Empty<ValidationError>());
        }

        private void RemoveProxySettings()
        {
            var settingsXml = XDocument.Load(_settingsFilePath);
            var rootElement = GetRootElement(settingsXml);
            var proxyElement = rootElement.Element(ProxyElementName);
            if (proxyElement != null)
                proxyElement.Remove();
            settingsXml.Save(_settingsFilePath);
        }
        
        private bool DoesProxyElementExistInSettingsXml()
        {
            var settingsXml = XDocument.Load(_settingsFilePath);
            var rootElement = GetRootElement(settingsXml);
            var proxyElement = rootElement.Element(ProxyElementName);

            return proxyElement != null;
        }
        
        /// <summary>
        /// Every load path goes through here; a document without a root element throws
        /// InvalidOperationException.
        /// </summary>
        private static XElement GetRootElement(XDocument settingsXml)
        {
            var rootElement = settingsXml.Root;

            if (rootElement == null)
            {
                throw new InvalidOperationException();
            }
            return rootElement;
        }

        private XElement GenerateProxySettingsXml(ProxySettings proxySettings)
        {
            // With default credentials only server and port are written, so a later Get leaves
            // user name and password unset and ProxySetter falls back to default credentials.
            if (proxySettings.UseDefaultCredentials)
            {
                return new XElement(ProxyElementName,
                    new XElement(ServerNodeName, proxySettings.ProxyServerName),
                    new XElement(PortNodeName, proxySettings.ProxyPort));
            }

            // User name and password are stored through the crypto provider's Encrypt, and Get
            // reverses this with Decrypt.
            return new XElement(ProxyElementName,
                new XElement(ServerNodeName, proxySettings.ProxyServerName),
                new XElement(PortNodeName, proxySettings.ProxyPort),
                new XElement(UsernameNodeName, _cryptoProvider.Encrypt(proxySettings.ProxyUsername)),
                new XElement(PasswordNodeName, _cryptoProvider.Encrypt(proxySettings.ProxyPassword)));
        }

        private bool AreProxyCredentialsEncrypted(XElement credentialsElement)
        {
            var isUsernameEncrypted =
                _cryptoHelper.AreCredentialsEncrypted(credentialsElement, UsernameNodeName);
            var isPasswordEncrypted =
                _cryptoHelper.AreCredentialsEncrypted(credentialsElement, PasswordNodeName);

            // Both must be reported encrypted; if either is not, Get saves the document back to
            // the file.
            return isUsernameEncrypted && isPasswordEncrypted;
        }
    }
}
