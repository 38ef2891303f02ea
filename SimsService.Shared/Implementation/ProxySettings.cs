/*
 * Holds web proxy configuration as a plain data object. It is marked for both binary and
 * data-contract serialization, so either mechanism can copy it.
 */
using System;
using System.Runtime.Serialization;

namespace SimsService.Shared.Implementation
{
    [Serializable]
    [DataContract]
    public class ProxySettings
    {
        [DataMember]
        public string ProxyServerName { get; set; }

        /// <summary>
        /// Nullable, so a port that was never set can be told apart from zero.
        /// </summary>
        [DataMember]
        public int? ProxyPort { get; set; }

        [DataMember]
        public string ProxyUsername { get; set; }

        [DataMember]
        public string ProxyPassword { get; set; }

        [DataMember]
        public bool UseProxySettings { get; set; }

        [DataMember]
        public bool UseDefaultCredentials { get; set; }
    }
}
