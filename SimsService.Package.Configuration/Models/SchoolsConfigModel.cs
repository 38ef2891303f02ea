using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SimsService.Package.Configuration.Models
{
    /// <summary>
    /// The configuration file of a package configured per school
    /// </summary>
    public class SchoolsConfigModel
    {
        public List<SchoolConfigModel> Schools { get; set; } = new List<SchoolConfigModel>();

        public SchoolConfigModel GetByUid(Guid uid)
        {
            // Only the first entry with the Uid is ever returned.
            return Schools.FirstOrDefault(s => s.Uid == uid);
        }

        /// <summary>
        /// The school's configuration as the given type, or null when the school has none
        /// </summary>
        public object GetTypedConfig(Guid uid, Type configType)
        {
            var schoolConfigModel = GetByUid(uid);
            if (schoolConfigModel?.Config == null)
            {
                return null;
            }

            // After the file is read, Config holds untyped JSON; a round trip through text turns
            // it into configType.
            return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(schoolConfigModel.Config), configType);
        }

        /// <summary>
        /// Replaces the school's configuration, or adds it
        /// </summary>
        public void UpdateConfig(SchoolConfigModel schoolConfigModel)
        {
            // Replaces the first entry with the same Uid in place, keeping the list order; an
            // unknown Uid is appended.
            var index = Schools.FindIndex(s => s.Uid == schoolConfigModel.Uid);
            if (index >= 0)
            {
                Schools[index] = schoolConfigModel;
            }
            else
            {
                Schools.Add(schoolConfigModel);
            }
        }
    }

    /// <summary>
    /// The typed configurations of the schools, as handed to a configuration service
    /// </summary>
    public class SchoolsConfigModel<TConfig>
    {
        /// <summary>
        /// Get-only: the list is filled, never replaced.
        /// </summary>
        public List<SchoolConfigModel<TConfig>> SchoolConfigs { get; } = new List<SchoolConfigModel<TConfig>>();
    }
}
