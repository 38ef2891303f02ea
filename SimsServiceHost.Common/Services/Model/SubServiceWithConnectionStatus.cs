/*
 * Reports whether a connection succeeded, together with two lists of licensed sub-services split
 * by whether their SIMS version is compatible.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model
{
    [DataContract]
    public class SubServiceWithConnectionStatus
    {
        /// <summary>
        /// The private fields carry the DataMember attributes, so they form the serialized
        /// contract. They are set only in the constructor and read through getter-only properties.
        /// </summary>
        [DataMember]
        bool _hasConnectedProperly;

        [DataMember]
        IEnumerable<SubService> _licensedServicesWithCompatibleSimsVersion;

        [DataMember]
        IEnumerable<SubService> _licensedServicesWithIncompatibleSimsVersion;

        /// <summary>
        /// The lists are stored as passed in, so a lazy sequence is enumerated only when it is read
        /// or serialized.
        /// </summary>
        public SubServiceWithConnectionStatus(bool hasConnectedProperly,
            IEnumerable<SubService> licensedServicesWithCompatibleSimsVersion,
            IEnumerable<SubService> licensedServicesWithIncompatibleSimsVersion)
        {
            _hasConnectedProperly = hasConnectedProperly;
            _licensedServicesWithCompatibleSimsVersion = licensedServicesWithCompatibleSimsVersion;
            _licensedServicesWithIncompatibleSimsVersion = licensedServicesWithIncompatibleSimsVersion;
        }

        public bool HasConnectedProperly { get { return _hasConnectedProperly; } }
        public IEnumerable<SubService> LicensedServicesWithCompatibleSimsVersion { get { return _licensedServicesWithCompatibleSimsVersion; } }
        public IEnumerable<SubService> LicensedServicesWithIncompatibleSimsVersion { get { return _licensedServicesWithIncompatibleSimsVersion; } }
    }
}
