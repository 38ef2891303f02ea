/*
 * Converts HrpClientSetting to and from the HrpClientForPartner XML element stored for each
 * school. The run time is stored as a seven-field daily cron string built from hour and minute,
 * and is read back by fixed character offsets, so Serialise and Deserialise must agree on that
 * exact layout. FMS connection details are written only when payroll collection from FMS is on.
 * The FMS username and password are encrypted by the ICryptoProvider and decrypted again on the
 * way back. Missing optional elements deserialise to empty strings, while a missing cron, exchange
 * or FMS flag element is rejected.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Linq;
using CuttingEdge.Conditions;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Packages.PartnerHrpClient;

namespace SimsServiceHost.Services.Packages.PartnerHrpClient.Implementation
{
    public class HrpClientSettingSerialiser : IHrpClientSettingSerialiser
    {
        private readonly ICryptoProvider _cryptoProvider;
        /// <summary>
        /// Format argument 0 is the hour and argument 1 the minute, both two digits. For 07:30 this
        /// gives "0 30 07 1/1 * ? *", which puts the minutes at characters 2–3 and the hours at
        /// 5–6.
        /// </summary>
        private const string DailyCronExpression = "0 {1} {0} 1/1 * ? *";

        public const string BasicDeserializationExceptionMessage =  "{0}, {1}, {2} must all be present in {3}";
        public const string InvalidCronExpressionExceptionMessage = "The cron expression {0} is invalid, expected format is - '0 [mm] [hh] 1/1 * ? *'";

        public HrpClientSettingSerialiser(ICryptoProvider cryptoProvider)
        {
            _cryptoProvider = cryptoProvider;
        }

        public XElement Serialise(HrpClientSetting hrpClientSetting)
        {
            Condition.Requires(hrpClientSetting).IsNotNull();

            // When FMS collection is off, the FMS server, database and credentials are left out of
            // the element entirely, so they deserialise as empty strings.
            if(!hrpClientSetting.CollectPayrollDataFromFms)
            {
                return HrpClientSettingsWithoutFmsElements(hrpClientSetting);
            }

            return HrpClientSettingsWithFmsElements(hrpClientSetting);
        }

        private XElement HrpClientSettingsWithoutFmsElements(HrpClientSetting hrpClientSetting)
        {
            var xElement = new XElement("HrpClientForPartner");
            // An absent or empty identifier writes no element, and Deserialise turns its absence
            // back into an empty string.
            if(!string.IsNullOrEmpty(hrpClientSetting.HrpSchoolIdentifier))
            {
                xElement.Add(new XElement("HrpSchoolIdentifier", string.IsNullOrEmpty(hrpClientSetting.HrpSchoolIdentifier)? "" : hrpClientSetting.HrpSchoolIdentifier));
    
            }

            // These three elements are always written because Deserialise throws a
            // SerializationException when any of them is missing. Boolean values are written as
            // "true" or "false", which Convert.ToBoolean reads back.
            xElement.Add(new XElement("CronExpression", ConvertToDailyCronExpression(hrpClientSetting.RunAtHour, hrpClientSetting.RunAtMinutes)),
                        new XElement("CollectPayrollFromFms", hrpClientSetting.CollectPayrollDataFromFms),
                        new XElement("RunPayrollDataExchange", hrpClientSetting.RunDataExchangeForSchool));
            return xElement;
        }

        private XElement HrpClientSettingsWithFmsElements(HrpClientSetting hrpClientSetting)
        {
            var xElement = new XElement("HrpClientForPartner");
            if(!string.IsNullOrEmpty(hrpClientSetting.HrpSchoolIdentifier))
            {
                xElement.Add(new XElement("HrpSchoolIdentifier", string.IsNullOrEmpty(hrpClientSetting.HrpSchoolIdentifier)? "" : hrpClientSetting.HrpSchoolIdentifier));
    
            }

            xElement.Add(new XElement("CronExpression", ConvertToDailyCronExpression(hrpClientSetting.RunAtHour, hrpClientSetting.RunAtMinutes)),
                        new XElement("CollectPayrollFromFms", hrpClientSetting.CollectPayrollDataFromFms),
                        new XElement("FmsServer", string.IsNullOrEmpty(hrpClientSetting.FmsServer)? "" : hrpClientSetting.FmsServer),
                        new XElement("FmsDatabase", string.IsNullOrEmpty(hrpClientSetting.FmsDatabaseName)? "" : hrpClientSetting.FmsDatabaseName),
                        new XElement("FmsUser", Encrypt(hrpClientSetting.FmsUsername)),
                        new XElement("FmsPassword", Encrypt(hrpClientSetting.FmsPassword)),
                        new XElement("RunPayrollDataExchange", hrpClientSetting.RunDataExchangeForSchool));
            return xElement;
        }

        /// <summary>
        /// Returns the provider's ciphertext for non-empty content and "" otherwise. Decrypt
        /// mirrors this, so empty values round-trip without touching the provider.
        /// </summary>
        private string Encrypt(string content)
        {
            if(!string.IsNullOrEmpty(content))
            {
                return _cryptoProvider.Encrypt(content);
            }
            return "";
        }

        /// <summary>
        /// Each out-of-range value falls back to zero on its own. For example, hours 25 and mins 15
        /// produce "0 15 00 1/1 * ? *", a run at 00:15.
        /// </summary>
        private string ConvertToDailyCronExpression(int hours, int mins)
        {
            var hourPart = 00;
            var minPart = 00;

            if(hours >= 0 && hours <= 23)
            {
                hourPart = hours;
            }
            if(mins >= 0 && mins <= 59)
            {
                minPart = mins;
            }

            return string.Format(DailyCronExpression, hourPart.ToString("00"), minPart.ToString("00"));
        }

        /// <summary>
        /// Reads the two hour digits at offset 5. A non-numeric slice raises FormatException, which
        /// is rethrown with the expected-format message. A numeric value outside 0–23 returns 0. A
        /// string shorter than seven characters throws from Substring, and that exception is not
        /// caught here.
        /// </summary>
        private int ConvertToDailyHourPartFromCronExpression(string cronExpression)
        {
            try
            {
                var hours = Convert.ToInt32(cronExpression.Substring(5, 2));

                if (hours >= 0 && hours <= 23)
                {
                    return hours;
                }
            }
            catch(FormatException exception)
            {
                throw new FormatException(string.Format(InvalidCronExpressionExceptionMessage, cronExpression), exception);
            }
            return 0;
        }

        /// <summary>
        /// Reads the two minute digits at offset 2, so "0 30 07 1/1 * ? *" yields 30. Non-numeric
        /// text is rethrown as FormatException with the expected-format message, and an
        /// out-of-range number returns 0.
        /// </summary>
        private int ConvertToDailyMinutePartFromCronExpression(string cronExpression)
        {
            try
            {
                var mins = Convert.ToInt32(cronExpression.Substring(2, 2));

                if (mins >= 0 && mins <= 60)
                {
                    return mins;
                }
            }
            catch (FormatException exception)
            {
                throw new FormatException(string.Format(InvalidCronExpressionExceptionMessage, cronExpression), exception);
            }
            return 0;
        }

        HrpClientSetting IHrpClientSettingSerialiser.Deserialise(XElement serialisedData)
        {
            Condition.Requires(serialisedData, "serialisedData").IsNotNull();

            var hrpSchoolIdentifier = serialisedData.Element("HrpSchoolIdentifier");
            var cronExpression = serialisedData.Element("CronExpression");
            var runDataExchangeForSchool = serialisedData.Element("RunPayrollDataExchange");
            var collectPayrollDataFromFms = serialisedData.Element("CollectPayrollFromFms");
            var fmsServer = serialisedData.Element("FmsServer");
            var fmsDatabase = serialisedData.Element("FmsDatabase");
            var fmsUser = serialisedData.Element("FmsUser");
            var fmsPassword = serialisedData.Element("FmsPassword");

            // Only these three elements are mandatory; the school identifier and all FMS elements
            // are optional.
            if (cronExpression == null || runDataExchangeForSchool == null || collectPayrollDataFromFms == null)
            {
                throw new SerializationException(string.Format(BasicDeserializationExceptionMessage, "CronExpression", "RunPayrollDataExchange", "CollectPayrollFromFms", "HrpClientForPartner"));
            }

            var hrpSchoolIdentifierValue = (hrpSchoolIdentifier == null ) ? "" : hrpSchoolIdentifier.Value;
            var runAtHour = ConvertToDailyHourPartFromCronExpression(cronExpression.Value);
            var runAtMinute = ConvertToDailyMinutePartFromCronExpression(cronExpression.Value);
            var fmsDatabaseValue = (fmsDatabase == null) ? "" : fmsDatabase.Value;
            var fmsServerValue = (fmsServer == null) ? "" : fmsServer.Value;
            // Credentials are decrypted only when the element exists and has text; otherwise they
            // become empty strings.
            var fmsUsernameValue = (fmsUser == null) ? "" : Decrypt(fmsUser.Value);
            var fmsPasswordValue = (fmsPassword == null) ? "" :Decrypt(fmsPassword.Value);

            // Convert.ToBoolean throws FormatException when a flag's text is not a recognised
            // boolean string, and that exception is not caught here.
            return new HrpClientSetting(hrpSchoolIdentifierValue, Convert.ToBoolean(runDataExchangeForSchool.Value), runAtHour, runAtMinute, Convert.ToBoolean(collectPayrollDataFromFms.Value), fmsDatabaseValue, fmsServerValue, fmsUsernameValue, fmsPasswordValue);
        }

        private string Decrypt(string content)
        {
            if(string.IsNullOrEmpty(content))
            {
                return "";
            }
            return _cryptoProvider.Decrypt(content);
        }
    }
}
