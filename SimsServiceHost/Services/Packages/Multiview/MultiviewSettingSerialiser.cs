/*
 * Converts SIMS8Connection settings to and from an XML element named Multiview, the key under
 * which MultiviewConfigurationService stores them. The two usernames and two passwords pass
 * through the injected crypto provider on the way in and out, while the other values are stored as
 * plain text. The schedule time is written as a six-field cron-style expression and read back as a
 * time on today's date.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Linq;
using CuttingEdge.Conditions;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Services.Model.Packages.Multiview;

namespace SimsServiceHost.Services.Packages.Multiview
{
    internal class MultiviewSettingSerialiser : IMultiviewSettingSerialiser
    {
        /// <summary>
        /// Root element name and the additional settings key read by MultiviewConfigurationService;
        /// changing it hides settings already stored.
        /// </summary>
        public const string AdditionalSettings = "Multiview";
        
        /// <summary>
        /// Child element names; Deserialise looks up each element by its exact name.
        /// </summary>
        private const string Sims7UserName = "SIMS7Username";
        private const string Sims7Password = "SIMS7Password";
        private const string Sims8UserName = "SIMS8Username";
        private const string Sims8Password = "SIMS8Password";
        private const string ServerUrl = "ConfigurationServerURL";
        private const string BatchSize = "BatchSize";
        private const string ScheduleExpr = "ScheduleCronExpression";
        private const string SourceTransferMode = "SourceTransferMode";
        private const string SourceDataFilePath = "PersistSourceDataFilePath";
        private const string SchoolIdentifier = "SchoolIdentifier";

        private readonly ICryptoProvider _cryptoProvider;

        public MultiviewSettingSerialiser(ICryptoProvider cryptoProvider)
        {
            Condition.Requires(cryptoProvider, "certificateEncrypter").IsNotNull();
            _cryptoProvider = cryptoProvider;
        }

        public XElement Serialise(SIMS8Connection sims8Connection)
        {
            // A null connection gives a null element rather than an empty one.
            if (sims8Connection == null)
            {
                return null;
            }

            // Only minute and hour are kept, with seconds fixed at 0. For example, 14:30 gives "0
            // 30 14 * * ?".
            var schedExpr = string.Format("{0} {1} {2} {3} {4} {5}",
                0, sims8Connection.ScheduleTime.Minute, sims8Connection.ScheduleTime.Hour, "*", "*", "?");

            return new XElement(AdditionalSettings,
                                    new XElement(Sims7UserName, Encrypt(sims8Connection.Sims7UserName)),
                                    new XElement(Sims7Password, Encrypt(sims8Connection.Sims7Password)),
                                    new XElement(Sims8UserName, Encrypt(sims8Connection.Sims8UserName)),
                                    new XElement(Sims8Password, Encrypt(sims8Connection.Sims8Password)),
                                    new XElement(ServerUrl, sims8Connection.ConfigServerUrl),
                                    new XElement(BatchSize, sims8Connection.BatchSize),
                                    new XElement(ScheduleExpr, schedExpr),
                                    new XElement(SourceTransferMode, sims8Connection.SourceTransferMode),
                                    new XElement(SourceDataFilePath, sims8Connection.SourceDataFilePath),
                                    new XElement(SchoolIdentifier, sims8Connection.SchoolIdentifier)
                                );
        }

        /// <summary>
        /// Throws SerializationException when any element other than PersistSourceDataFilePath or
        /// SchoolIdentifier is missing; those two default to empty strings.
        /// </summary>
        public SIMS8Connection Deserialise(XElement serialisedData)
        {
            var sims7UserName = serialisedData.Element(Sims7UserName);
            var sims7Password = serialisedData.Element(Sims7Password);
            var sims8UserName = serialisedData.Element(Sims8UserName);
            var sims8Password = serialisedData.Element(Sims8Password);
            var serverUrl = serialisedData.Element(ServerUrl);
            var batchSize = serialisedData.Element(BatchSize);
            var schedCronExpr = serialisedData.Element(ScheduleExpr);
            var sourceMode = serialisedData.Element(SourceTransferMode);
            var sourceDataPath = serialisedData.Element(SourceDataFilePath);
            var schoolIdentifier = serialisedData.Element(SchoolIdentifier);

            if (sims7UserName == null || sims7Password == null || sims8UserName == null
                || sims8Password == null || serverUrl == null || batchSize == null
                || schedCronExpr == null || sourceMode == null)
            {
                throw new SerializationException();
            }

            // Fields are read back by position: index 0 is seconds, 1 is minutes and 2 is hours,
            // so "0 30 14 * * ?" becomes 14:30:00 today. An expression with fewer than three
            // fields throws IndexOutOfRangeException.
            var splitSetting = schedCronExpr.Value.Split(' ');
            var schedTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day,
                                Convert.ToInt16(splitSetting[2]), Convert.ToInt16(splitSetting[1]), Convert.ToInt16(splitSetting[0]));

            // BatchSize goes through Convert.ToInt16, so a stored value above 32767 or one that is
            // not numeric throws.
            return new SIMS8Connection(Decrypt(sims7UserName.Value), Decrypt(sims7Password.Value), Decrypt(sims8UserName.Value), Decrypt(sims8Password.Value),
                serverUrl.Value, Convert.ToInt16(batchSize.Value), schedTime, sourceMode.Value, 
                sourceDataPath == null ? string.Empty : sourceDataPath.Value,
                schoolIdentifier == null ? string.Empty : schoolIdentifier.Value);
        }

        private string Encrypt(string value)
        {
            return _cryptoProvider.Encrypt(value);
        }

        private string Decrypt(string value)
        {
            return _cryptoProvider.Decrypt(value);
        }
    }
}
