/*
 * Data contract carrying a user name and password for database updates, marked for both contract
 * and binary serialization.
 */
using System;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Models
{
    [Serializable]
    [DataContract]
    public class DatabaseUpdateSettings
    {
        [DataMember]
        public string DatabaseUpdateUsername { get; set; }

        [DataMember]
        public string DatabaseUpdatePassword { get; set; }
    }
}
