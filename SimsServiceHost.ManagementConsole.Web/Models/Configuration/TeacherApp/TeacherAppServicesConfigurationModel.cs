/*
 * Form model holding the activation key for a school's teacher app services.
 */
using System.ComponentModel.DataAnnotations;

namespace SimsServiceHost.ManagementConsole.Web.Models.Configuration.TeacherApp
{
    public class TeacherAppServicesConfigurationModel
    {
        public System.Guid SchoolId { get; set; }

        /// <summary>
        /// With AllowEmptyStrings false, empty and whitespace-only keys fail. The {0} placeholder
        /// becomes "Activation Key".
        /// </summary>
        [Required(AllowEmptyStrings = false, ErrorMessage = "{0} is required")]
        [Display(Name = "Activation Key")]
        public string ActivationKey { get; set; }
    }
}
