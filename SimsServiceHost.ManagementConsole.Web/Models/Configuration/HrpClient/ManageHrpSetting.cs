/*
 * Form model for one school's HR and payroll data-exchange settings. It also holds optional FMS
 * connection details used to collect payroll data. SetRunTime parses an "HH:mm" string into the
 * hour and minute properties. Validate requires the FMS fields and the school identifier only when
 * their feature flags are on. ToHrpClientSetting copies everything except SchoolId and SchoolName
 * into the domain setting.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient;

namespace SimsServiceHost.ManagementConsole.Web.Models.Configuration.HrpClient
{
    public class ManageHrpSetting : IValidatableObject
    {
        public System.Guid SchoolId { get; set; }
        public string SchoolName { get; set; }

        public bool RunDataExchangeForSchool { get; set; }
        public string HrpSchoolIdentifier { get; set; }
        public int RunAtHour { get; set; }
        public int RunAtMinutes { get; set; }

        // FMS settings
        public bool CollectPayrollDataFromFms { get; set; }
        public string FmsServer { get; set; }
        public string FmsDatabase { get; set; }
        public string FmsUser { get; set; }
        public string FmsPassword { get; set; }

        public HrpClientSetting ToHrpClientSetting()
        {
            // FmsDatabase is passed ahead of FmsServer. Keep this argument order in step with
            // HrpClientSetting's constructor when changing either side.
            return new HrpClientSetting(HrpSchoolIdentifier, RunDataExchangeForSchool, RunAtHour, RunAtMinutes, 
                CollectPayrollDataFromFms, FmsDatabase, FmsServer, FmsUser, FmsPassword);
        }

        /// <summary>
        /// Input that is empty, has other than one colon, is non-numeric, or is out of range is
        /// ignored silently, and the previous values stay. "07:30" sets 7 and 30, while "24:00" or
        /// "07:30:00" change nothing.
        /// </summary>
        public void SetRunTime(string compoundTime)
        {
            if (!string.IsNullOrWhiteSpace(compoundTime))
            {
                var timeParts = compoundTime.Split(':');
                if (timeParts.Length == 2)
                {
                    int hr;
                    int min;
                    if (int.TryParse(timeParts[0], out hr) && int.TryParse(timeParts[1], out min) 
                        && hr < 24 && hr >= 0 && min < 60 && min >= 0)
                    {
                        RunAtHour = hr;
                        RunAtMinutes = min;
                    }
                }

            }
        }

        /// <summary>
        /// The checks use IsNullOrEmpty, so whitespace-only values pass. RunAtHour and RunAtMinutes
        /// are not range-checked here; only SetRunTime guards them.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var results = new List<ValidationResult>();

            // The four FMS fields are checked only when payroll collection is on. Each missing
            // field adds its own error keyed to that property.
            if (CollectPayrollDataFromFms)
            {
                if (string.IsNullOrEmpty(FmsServer))
                {
                    results.Add(new ValidationResult("The FMS Server is required", new[] { "FmsServer" }));
                }

                if (string.IsNullOrEmpty(FmsDatabase))
                {
                    results.Add(new ValidationResult("The FMS Database is required", new[] { "FmsDatabase" }));
                }

                if (string.IsNullOrEmpty(FmsUser))
                {
                    results.Add(new ValidationResult("The FMS User is required", new[] { "FmsUser" }));
                }

                if (string.IsNullOrEmpty(FmsPassword))
                {
                    results.Add(new ValidationResult("The FMS Password is required", new[] { "FmsPassword" }));
                }
            }

            // The HRP school identifier is required only when the data exchange is enabled for the
            // school.
            if (RunDataExchangeForSchool)
            {
                if (string.IsNullOrEmpty(HrpSchoolIdentifier))
                {
                    results.Add(new ValidationResult("The Britevik HR and Payroll School Identifier is required", new[] { "HrpSchoolIdentifier" }));
                }
            }
            return results;
        }
    }
}
