/*
 * Collects validation errors; a result counts as valid exactly when that list is empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace SimsService.Package.Configuration.Models.Validation
{
    public class ValidationResult
    {
        public List<ValidationError> ValidationErrors { get; } = new List<ValidationError>();

        public bool IsValid => !ValidationErrors.Any();
    }
}
