/*
 * Data contract for the automatic install and update switches and the daily hour and minute when
 * updates run; no ranges are checked here.
 */
using System;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Models
{
    [Serializable]
    [DataContract]
    public class PackageAutoInstallAndUpdateSettings
    {
        [DataMember]
        public bool AutoUpdate { get; set; }
        [DataMember]
        public bool AutoInstall { get; set; }
        [DataMember]
        public int UpdatesAtHour { get; set; }
        [DataMember]
        public int UpdatesAtMinutes { get; set; }
    }
}
