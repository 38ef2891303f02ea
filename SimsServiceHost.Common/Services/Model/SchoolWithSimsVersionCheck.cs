/*
 * Pairs a school name with a SIMS version compatibility flag, as public fields.
 */
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model
{
    public class SchoolWithSimsVersionCheck
    {
        [DataMember]
        public string SchoolName;

        [DataMember]
        public bool HasCompatibleSimsVersion;
    }
}
