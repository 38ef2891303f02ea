using SimsService.Package.Configuration.Models.Validation;

namespace SimsService.Package.Configuration.Models.Interfaces
{
    /// <summary>
    /// A package's configuration, as kept in its configuration file
    /// </summary>
    public interface IConfigModel
    {
        ValidationResult Validate();

        /// <summary>
        /// Expected to be true exactly when Validate returns no errors.
        /// </summary>
        bool Valid { get; }
    }
}
