/*
 * Data contract carrying a package's names and type, its version beside CurrentVersion, an upgrade
 * flag, and a minimum and maximum SIMS version.
 */
using System;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model
{
    [DataContract]
    public class AvailablePackage   
    {
        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public String FullyQualifiedName { get; set; }


        /// <summary>
        /// Version resolves to the four-part SimsServiceHost.Common.Version from the enclosing
        /// namespace, not System.Version.
        /// </summary>
        [DataMember]
        public Version Version { get; set; }

        [DataMember]
        public Version CurrentVersion { get; set; }

        [DataMember]
        public bool IsUpgradeToInstalledPackage { get; set; }
        
        [DataMember]
        public string PackageType { get; set; }

        [DataMember]
        public Version MinimumSimsVersion { get; set; }

        [DataMember]
        public Version MaximumSimsVersion { get; set; }
    }
}
