/*
 * Describes one installation: its identifier, school name, SQL connection details and extra
 * key-value settings. It is serializable so it can be passed by value.
 */
using System;
using System.Collections.Generic;


namespace SimsService.Shared.Implementation
{
    [Serializable]
    public class SimsInstallation
    {
        public Guid Uid { get; set; }
        public string SchoolName { get; set; }
        public string Database { get; set; }
        public string Server { get; set; }
        public string SqlUsername { get; set; }
        public string SqlPassword { get; set; }
        /// <summary>
        /// Not initialised here, so it may be null.
        /// </summary>
        public Dictionary<string, string> AdditionalSettings { get; set; }
    }
}
