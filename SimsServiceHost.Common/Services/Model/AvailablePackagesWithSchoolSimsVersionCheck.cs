/*
 * Carries the same package facts as AvailablePackage. It adds the
 * IsCompatibleWithAllLicensedSchools, ForceInstall and ForceUpdate flags and a list of integer
 * patches.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model
{
    public class AvailablePackagesWithSchoolSimsVersionCheck
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FullyQualifiedName { get; set; }

        /// <summary>
        /// Version resolves to the four-part SimsServiceHost.Common.Version, so these versions
        /// compare by their packed 64-bit value.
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
        public bool IsCompatibleWithAllLicensedSchools { get; set; }

        [DataMember]
        public Version MaximumSimsVersion { get; set; }
       
        [DataMember]
        public Version MinimumSimsVersion { get; set; }

        [DataMember]
        public bool ForceInstall { get; set; }

        [DataMember]
        public bool ForceUpdate { get; set; }

        /// <summary>
        /// Nothing here initialises Patches, so it stays null until a caller assigns a list.
        /// </summary>
        [DataMember]
        public List<int> Patches { get; set; }
    }
}
