/*
 * Form model for granting permissions to schools that are not yet connected. It carries their ids,
 * a separate count and admin credentials.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.ManagementConsole.Web.Models.School
{
    public class AddPermissionsViewModel : IValidatableObject
    {
        public IEnumerable<System.Guid> NotConnectedSchoolIds { get; set; }

        /// <summary>
        /// This count is set on its own and is not derived from NotConnectedSchoolIds.
        /// </summary>
        public int NotConnectedSchoolsCount { get; set; }

        public string AdminUsername { get; set; }

        public string AdminPassword { get; set; }

        /// <summary>
        /// Only the admin credentials are checked: null, empty or whitespace values each add an
        /// error keyed to that property.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var results = new List<ValidationResult>();

            if (string.IsNullOrWhiteSpace(AdminUsername))
            {
                results.Add(new ValidationResult("The Username field is required", new[] { "AdminUsername" }));
            }

            if (string.IsNullOrWhiteSpace(AdminPassword))
            {
                results.Add(new ValidationResult("The Password field is required", new[] { "AdminPassword" }));
            }
                      
            return results;
        }
    }
}
