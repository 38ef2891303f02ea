/*
 * Data contract holding two sets of credentials, a config server URL, a batch size, a schedule
 * time, a source transfer mode, a data file path and a school identifier. Its values are fixed by
 * the constructor or restored by the data-contract serializer. The fields are private and readonly
 * but marked DataMember, so the serializer writes them directly without calling the constructor,
 * and the public properties only read them back.
 */
using System;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model.Packages.Multiview
{
    [DataContract]
    public class SIMS8Connection
    {
        /// <summary>
        /// The readonly fields are set once, either in the constructor or during deserialization.
        /// After that they cannot change through this type.
        /// </summary>
        [DataMember] private readonly string _sims7UserName;
        [DataMember] private readonly string _sims7Password;
        [DataMember] private readonly string _sims8UserName;
        [DataMember] private readonly string _sims8Password;
        [DataMember] private readonly string _configServerUrl;
        [DataMember] private readonly int _batchSize;
        [DataMember] private readonly DateTime _scheduleTime;
        [DataMember] private readonly string _sourceTransferMode;
        [DataMember] private readonly string _sourceDataFilePath;

        /// <summary>
        /// Unlike the other values, this one is a settable property, so it can be changed after
        /// construction.
        /// </summary>
        [DataMember]
        public string SchoolIdentifier { get; set; }

        /// <summary>
        /// The userName and password arguments fill the Sims7 fields. The schedule argument becomes
        /// ScheduleTime, and sourceFilePath becomes SourceDataFilePath.
        /// </summary>
        public SIMS8Connection(string userName, string password, string sims8UserName, string sims8Password, string configServerUrl, int batchSize, DateTime schedule, string sourceTransferMode, string sourceFilePath, string schoolIdentifier)
        {
            _sims7UserName = userName;
            _sims7Password = password;
            _sims8UserName = sims8UserName;
            _sims8Password = sims8Password;
            _configServerUrl = configServerUrl;
            _batchSize = batchSize;
            _scheduleTime = schedule;
            _sourceTransferMode = sourceTransferMode;
            _sourceDataFilePath = sourceFilePath;
            SchoolIdentifier = schoolIdentifier;
        }

        public string Sims7UserName
        {
            get
            {
                return _sims7UserName;
            }
        }

        public string Sims7Password
        {
            get
            {
                return _sims7Password;
            }
        }

        public string Sims8UserName
        {
            get
            {
                return _sims8UserName;
            }
        }

        public string Sims8Password
        {
            get
            {
                return _sims8Password;
            }
        }

        public string ConfigServerUrl
        {
            get
            {
                return _configServerUrl;
            }
        }

        public int BatchSize
        {
            get
            {
                return _batchSize;
            }
        }

        public DateTime ScheduleTime
        {
            get
            {
                return _scheduleTime;
            }
        }

        public string SourceTransferMode
        {
            get
            {
                return _sourceTransferMode;
            }
        }

        public string SourceDataFilePath
        {
            get
            {
                return _sourceDataFilePath;
            }
        }
    }
}
