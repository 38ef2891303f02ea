/*
 * Base for package configuration models. Validation runs the data annotation attributes of the
 * concrete subclass and turns each failure into an entry of the package's own ValidationError
 * list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;
using SimsService.Package.Configuration.Models.Interfaces;
using SimsService.Package.Configuration.Models.Validation;

namespace SimsService.Package.Configuration.Models
{
    /// <summary>
    /// Base class of a package's configuration. Validation follows the data annotations of the subclass.
    /// </summary>
    public abstract class ConfigModel : IConfigModel
    {
        public virtual Validation.ValidationResult Validate()
        {
            var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
            // Passing true checks every attribute on every property, not only Required; failures
            // are collected in results and nothing is thrown.
            Validator.TryValidateObject(this, new ValidationContext(this), results, true);

            var validationResult = new Validation.ValidationResult();
            validationResult.ValidationErrors.AddRange(results.Select(r => new ValidationError
            {
                PropertyName = r.MemberNames.FirstOrDefault(),
                ErrorMessage = r.ErrorMessage
            }));
            return validationResult;
        }

        /// <summary>
        /// Revalidates on each read and is kept out of the model's JSON.
        /// </summary>
        [JsonIgnore]
        public bool Valid => Validate().IsValid;
    }
}
