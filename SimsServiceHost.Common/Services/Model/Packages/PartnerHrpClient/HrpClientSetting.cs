/*
 * Immutable data contract holding one school's HRP data-exchange settings: whether the exchange
 * runs, the hour and minute it runs at, and optional FMS payroll connection details. The
 * constructor fixes the values, and the private fields carry them through serialization. Equals
 * compares all nine values, while GetHashCode hashes only the school identifier.
 */
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient
{
    [DataContract]
    public class HrpClientSetting
    {
        [DataMember]
        readonly string _hrpSchoolIdentifier;

        [DataMember]
        readonly bool _runDataExchangeForSchool;

        [DataMember]
        readonly int _runAtHour;

        [DataMember]
        readonly int _runAtMinutes;

        [DataMember]
        readonly bool _collectPayrollDataFromFms;

        [DataMember]
        readonly string _fmsDatabase;

        [DataMember]
        readonly string _fmsServer;

        [DataMember]
        readonly string _fmsUsername;

        [DataMember]
        readonly string _fmsPassword;

        /// <summary>
        /// The FMS arguments default to false and empty strings, so a setting built without them
        /// has empty rather than null connection details. The hour and minute are stored exactly as
        /// given.
        /// </summary>
        public HrpClientSetting(string hrpSchoolIdentifier, bool runDataExchangeForSchool, int runAtHour, int runAtMinutes, bool collectPayrollDataFromFms = false, string fmsDatabase = "", string fmsServer = "", string username="", string password="")
        {
            _hrpSchoolIdentifier = hrpSchoolIdentifier;
            _runDataExchangeForSchool = runDataExchangeForSchool;
            _runAtHour = runAtHour;
            _runAtMinutes = runAtMinutes;
            _collectPayrollDataFromFms = collectPayrollDataFromFms;
            _fmsDatabase = fmsDatabase;
            _fmsServer = fmsServer;
            _fmsUsername = username;
            _fmsPassword = password;
        }

        public string HrpSchoolIdentifier { get { return _hrpSchoolIdentifier; } }
        public bool RunDataExchangeForSchool { get { return _runDataExchangeForSchool; } }
        public int RunAtHour { get { return _runAtHour; } }
        public int RunAtMinutes { get { return _runAtMinutes; } }
        public bool CollectPayrollDataFromFms { get { return _collectPayrollDataFromFms; } }
        public string FmsDatabaseName { get { return _fmsDatabase; } }
        public string FmsServer { get { return _fmsServer; } }
        public string FmsUsername { get { return _fmsUsername; } }
        public string FmsPassword { get { return _fmsPassword; } }

        public override bool Equals(object obj)
        {
            // Each pair goes through the static object.Equals, so strings, bools and ints all
            // compare by value. Two settings that differ only in FmsPassword are therefore not
            // equal.
            var other = (HrpClientSetting)obj;
            return (Equals(other.HrpSchoolIdentifier, HrpSchoolIdentifier))
                   && (Equals(other.RunDataExchangeForSchool, RunDataExchangeForSchool))
                   && (Equals(other.RunAtHour, RunAtHour))
                   && (Equals(other.RunAtMinutes, RunAtMinutes))
                   && (Equals(other.CollectPayrollDataFromFms, CollectPayrollDataFromFms))
                   && (Equals(other.FmsDatabaseName, FmsDatabaseName))
                   && (Equals(other.FmsServer, FmsServer))
                   && (Equals(other.FmsUsername, FmsUsername))
                   && (Equals(other.FmsPassword, FmsPassword));
        }

        public override int GetHashCode()
        {
            // Equal settings always share an identifier, so hashing only that value keeps
            // GetHashCode consistent with Equals; a null identifier hashes the same as an empty
            // one.
            return (HrpSchoolIdentifier ?? string.Empty).GetHashCode();
        }
    }
}
