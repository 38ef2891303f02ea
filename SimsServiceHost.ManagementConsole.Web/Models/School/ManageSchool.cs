/*
 * Form model for adding or editing a school's database connection. It converts to the domain
 * School type. It has its own Validate that rebuilds ValidationErrors from the field rules, keeps
 * earlier errors with other messages, and returns a ValidationResult. IsValid runs Validate on
 * every read, so reading it changes ValidationErrors. Errors added from outside before validation
 * survive, and that makes IsValid return false.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Domain.Helpers;

namespace SimsServiceHost.ManagementConsole.Web.Models.School
{
    public class ManageSchool
    {
        public ManageSchool()
        {
            // Validate filters the existing ValidationErrors with Where, so the list must not be
            // null.
            ValidationErrors = new List<ValidationError>();
        }

        /// <summary>
        /// Read from the static helper on every access, not stored in the model.
        /// </summary>
        public string ServiceAccount => ServiceHelper.ServiceAccount;

        public System.Guid Uid { get; set; }

        public bool UseWindowsAuthentication { get; set; }

        [Display(Name = "School Name")]
        public string SchoolName { get; set; }

        [Display(Name = "Server Name")]
        public string ServerName { get; set; }

        [Display(Name = "Database Name")]
        public string DatabaseName { get; set; }

        [Display(Name = "Username")]
        public string Username { get; set; }

        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Username")]
        public string AdminUsername { get; set; }

        [Display(Name = "Password")]
        public string AdminPassword { get; set; }

        [Display(Name = "Database Username")]
        public string DatabaseUpdateUsername { get; set; }

        [Display(Name = "Database Password")]
        public string DatabaseUpdatePassword { get; set; }

        public bool ShowAdminAccountDetails { get; set; }

        public SimsServiceHost.Common.Services.Model.School ToSchool()
        {
            // UseWindowsAuthentication and the admin credentials are not passed to School.
            return new SimsServiceHost.Common.Services.Model.School(Uid, SchoolName, ServerName, DatabaseName, Username, Password, DatabaseUpdateUsername, DatabaseUpdatePassword);
        }

        public IEnumerable<ValidationError> ValidationErrors { get; set; }

        public bool IsValid
        {
            // Calls Validate first, so this always reflects the current field values plus any
            // errors already held.
            get
            {
                Validate();
                return !ValidationErrors.Any();
            }
        }

        public int TotalSchoolCount { get; set; }

        public SimsServiceHost.Common.Models.ValidationResult Validate()
        {
            var validationErrors = new List<ValidationError>();

            if (string.IsNullOrWhiteSpace(SchoolName))
            {
                validationErrors.Add(new ValidationError("The School Name field is required", new[] { "SchoolName" }));
            }
            if (string.IsNullOrWhiteSpace(ServerName))
            {
                validationErrors.Add(new ValidationError("The Server Name field is required", new[] { "ServerName" }));
            }
            if (string.IsNullOrWhiteSpace(DatabaseName))
            {
                validationErrors.Add(new ValidationError("The Database Name field is required", new[] { "DatabaseName" }));
            }
            // With Windows authentication on, Username and Password may be blank. Otherwise each
            // is required separately.
            if (!UseWindowsAuthentication && string.IsNullOrWhiteSpace(Username))
            {
                validationErrors.Add(new ValidationError("The Username field is required", new[] { "Username" }));
            }
            if (!UseWindowsAuthentication && string.IsNullOrWhiteSpace(Password))
            {
                validationErrors.Add(new ValidationError("The Password field is required", new[] { "Password" }));
            }
            // A password without a username is rejected, but a username without a password is
            // accepted.
            if (!string.IsNullOrWhiteSpace(DatabaseUpdatePassword) && string.IsNullOrWhiteSpace(DatabaseUpdateUsername))
            {
                validationErrors.Add(new ValidationError("Database update setting password supplied without a username", new[] { "DatabaseUpdateUsername" }));
            }

            // Keeps earlier errors whose message this run did not produce. If a caller added
            // "Connection failed", it survives. Rule errors from a previous call are not
            // duplicated, because their messages match.
            validationErrors.AddRange(ValidationErrors.Where(x => validationErrors.All(y => y.Message != x.Message)));
            ValidationErrors = validationErrors;
            return new SimsServiceHost.Common.Models.ValidationResult(validationErrors);
        }
    }
}
