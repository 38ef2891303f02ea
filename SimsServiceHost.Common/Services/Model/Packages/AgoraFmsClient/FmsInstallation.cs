/*
 * Immutable data contract pairing a school name with a count of FMS databases. The private fields
 * carry the DataMember attributes, so they form the serialized contract, while the properties only
 * read them.
 */
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model.Packages.AgoraFmsClient
{
    [DataContract]
    public class FmsInstallation
    {
        [DataMember]
        readonly string _schoolName;

        [DataMember]
        readonly int _totalFmsDatabases;

        public FmsInstallation(string schoolName, int totalFmsDatabases)
        {
            _schoolName = schoolName;
            _totalFmsDatabases = totalFmsDatabases;
        }

        public string SchoolName { get { return _schoolName; } }
        public int TotalFmsDatabases { get { return _totalFmsDatabases; } }
    }
}
