/*
 * Data contract pairing a package's friendly and fully qualified names with a sequence of log
 * dates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model
{
    [DataContract]
    public class PackageFqnWithDatesOfLogs
    {
        [DataMember]
        public string FriendlyName { get; set; }

        [DataMember]
        public IEnumerable<DateTime> DatesOfLogs { get; set; }

        [DataMember]
        public string FullyQualifiedName { get; set; }
    }
}
