using System;

namespace SimsService.Package.Configuration.Models
{
    /// <summary>
    /// The configuration of one school
    /// </summary>
    public class SchoolConfigModel : SingleConfigModel
    {
        /// <summary>
        /// Key of the school in SchoolsConfigModel.Schools; saving with a new Guid adds a new
        /// entry.
        /// </summary>
        public Guid Uid { get; set; }
    }

    /// <summary>
    /// The typed configuration of one school, as handed to a configuration service
    /// </summary>
    public class SchoolConfigModel<TConfig>
    {
        public Guid Uid { get; set; }

        public TConfig Config { get; set; }
    }
}
