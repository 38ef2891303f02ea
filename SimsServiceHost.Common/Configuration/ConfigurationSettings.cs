/*
 * Reads the host's settings from the application configuration's appSettings and connectionStrings
 * sections. Missing or unparsable values become null, 0 or false rather than throwing. The typed
 * getters all go through the string indexer, and only DataStoreLocation can be overridden in
 * memory.
 */
using System;
using System.Configuration;
using SimsServiceHost.Common.Configuration.Interfaces;

namespace SimsServiceHost.Common.Configuration
{
    public class ConfigurationSettings : IConfigurationSettings
    {
        /// <summary>
        /// Filled through the DataStoreLocation setter. While it is null the property reads the
        /// dataStoreLocation app setting, so assigning null brings back the configured value.
        /// </summary>
        private string _dataStoreLocation;

        public string DataStoreLocation
        {
            get { return _dataStoreLocation ?? this["dataStoreLocation"]; }
            set { _dataStoreLocation = value; }
        }

        public string PortConfigPath
        {
            // Without a portConfigPath entry, this falls back to the path of the running
            // application's own configuration file.
            get { return this["portConfigPath"] ?? AppDomain.CurrentDomain.SetupInformation.ConfigurationFile; }
        }

        public string WebConfigurationInterfacePort
        {
            get { return this["webConfigurationInterfacePort"]; }
        }

        public string MessageHubName
        {
            get { return this["messageHubName"]; }
        }

        public string this[string key]
        {
            get { return ConfigurationManager.AppSettings[key]; }
        }

        public int GetInteger(string key)
        {
            int value;
            // Missing or non-numeric text gives 0, so "abc" and an absent key both read as 0.
            return int.TryParse(this[key], out value) ? value : 0;
        }

        public bool GetBool(string key)
        {
            bool value;
            // Gives true only when the text parses as a boolean, case-insensitively, and is true;
            // "yes" or a missing key gives false.
            return bool.TryParse(this[key], out value) && value;
        }

        public string GetConnectionString(string key)
        {
            var connectionString = ConfigurationManager.ConnectionStrings[key];
            return connectionString == null ? null : connectionString.ConnectionString;
        }

        public int GetConnectionTimeout()
        {
            return GetInteger("connectionTimeout");
        }

        public int GetTaskTimeout()
        {
            return GetInteger("taskTimeout");
        }

        public int GetPackagesJsonCacheInterval()
        {
            return GetInteger("packagesJsonCacheInterval");
        }

        public bool GetWebInterfaceExternal()
        {
            return GetBool("webInterfaceExternal");
        }
    }
}
