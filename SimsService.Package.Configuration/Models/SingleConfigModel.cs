using System;
using SimsService.Package.Configuration.Models.Interfaces;
using SimsService.Package.Configuration.Models.Validation;
using Newtonsoft.Json;

namespace SimsService.Package.Configuration.Models
{
    /// <summary>
    /// Class for startup events after a config has been deleted
    /// Holds just the configuration type and corresponding config
    /// </summary>
    public class SingleConfigModel
    {
        /// <summary>
        /// The configuration type
        /// </summary>
        public object Config { get; set; }

        /// <summary>
        /// The type of configuration in config
        /// </summary>
        public string Type { get; set; }
        
        /// <summary>
        /// Constructor to always initialise validation result
        /// </summary>
        public SingleConfigModel()
        {
            // Set here so views can read ValidationResult and ValidationResultJson before Valid()
            // has run.
            ValidationResult = new ValidationResult();
        }

        /// <summary>
        /// Configuration type validation result.
        /// Do not serialise to disk.
        /// </summary>
        [JsonIgnore]
        public ValidationResult ValidationResult { get; private set; }

        /// <summary>
        /// Exposing validation results in a json form
        /// </summary>
        [JsonIgnore]
        public string ValidationResultJson => JsonConvert.SerializeObject(ValidationResult.ValidationErrors);

        /// <summary>
        /// Gets the configuration model from the configuration to see if it's valid.
        /// </summary>
        public bool Valid()
        {
            // A missing configuration counts as invalid without throwing.
            if (Config == null)
            {
                return false;
            }

            // Any object that does not implement IConfigModel throws instead of counting as
            // invalid.
            if (!(Config is IConfigModel))
            {
                throw new Exception("Config Model does not implement IConfigModel");
            }

            // Keeps the errors for the view. The answer below comes from Valid, which validates a
            // second time.
            ValidationResult = ((IConfigModel) Config).Validate();

            return ((IConfigModel) Config).Valid;
        }
    }
}
