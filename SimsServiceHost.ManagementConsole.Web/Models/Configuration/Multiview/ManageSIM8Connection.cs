/*
 * Form model for a SIMS 8 connection: credentials, config server URL, batch size, schedule time
 * and transfer mode. ToSIMS8Connection turns it into the domain type.
 */
using System.ComponentModel.DataAnnotations;
using SimsServiceHost.Common.Services.Model.Packages.Multiview;

namespace SimsServiceHost.ManagementConsole.Web.Models.Configuration.Multiview
{
    public class ManageSIM8Connection
    {
        public System.Guid SchoolId { get; set; }

        [Required]        
        [Display(Name = "Sims7UserName")]
        public string Sims7UserName { get; set; }

        [Required]       
        [Display(Name = "Sims7Password")]
        public string Sims7Password { get; set; }

        [Required]       
        [Display(Name = "Sims8UserName")]
        public string Sims8UserName { get; set; }

        [Required]       
        [Display(Name = "Sims8Password")]
        public string Sims8Password { get; set; }

        [Required]       
        [Display(Name = "ConfigServerUrl")]
        public string ConfigServerUrl { get; set; }

        /// <summary>
        /// The range is inclusive, so 1 and 1000 are accepted and 0 or 1001 fail.
        /// </summary>
        [Required]
        [Display(Name = "BatchSize")]
        [Range(1, 1000, ErrorMessage = "Batch size must be between 1 and 1000")]
        [UIHint("NumberTemplate")]
        public int BatchSize { get; set; }

        /// <summary>
        /// Only hours and minutes are shown and edited, but the value is a full DateTime and is
        /// passed on whole.
        /// </summary>
        [Required]
        [Display(Name = "ScheduleTime")]
        [DataType(DataType.Time)]
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:HH:mm}")]
        public System.DateTime ScheduleTime { get; set; }

        [Required] 
        [Display(Name = "SourceTransferMode")]
        public SourceTransferMode SourceTransferMode { get; set; }

        /// <summary>
        /// This field is optional, and SchoolIdentifier carries no validation attributes at all.
        /// </summary>
        [Display(Name = "PersistSourceDataFilePath")]
        public string PersistSourceDataFilePath { get; set; }
        public string SchoolIdentifier { get; set; }

        public SIMS8Connection ToSIMS8Connection()
        {
           // The enum goes across as its name string. SchoolId is not included in the domain
           // object.
           return new SIMS8Connection(Sims7UserName, Sims7Password, Sims8UserName, Sims8Password, ConfigServerUrl, BatchSize,
                ScheduleTime, SourceTransferMode.ToString(), PersistSourceDataFilePath, SchoolIdentifier);
        }
    }
}
