/*
 * Data contract describing one sub-service: its names, type, status, version and SIMS version
 * range. It also carries configuration details such as a school configuration page, multiview
 * configuration text, a configuration file name and a single-configuration flag.
 */
using SimsServiceHost.Common.Enums;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model
{
    [DataContract]
    public class SubService
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FullyQualifiedName { get; set; }

        [DataMember]
        public bool IsConfigurable { get; set; }

        [DataMember]
        public SubServiceStatus Status { get; set; }

        /// <summary>
        /// The Version-typed properties use the four-part SimsServiceHost.Common.Version, while
        /// ModuleVersion is a plain string.
        /// </summary>
        [DataMember]
        public Version Version { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string ConfigurationPageForSchool { get; set; }

        [DataMember]
        public Version MinimumSimsVersion { get; set; }

        [DataMember]
        public Version MaximumSimsVersion { get; set; }

        [DataMember]
        public string MultiviewConfiguration { get; set; }

        [DataMember]
        public string ConfigurationFileName { get; set; }

        [DataMember]
        public bool IsSingleConfiguration { get; set; }

        [DataMember]
        public string ModuleVersion { get; set; }
    }
}
