/*
 * Persists a package's settings as JSON at ConfigLocation, either as one wrapped model
 * (SingleConfigModel) or as a collection of per-school entries keyed by Guid (SchoolsConfigModel).
 * The Get overloads read the file and turn the untyped Config payload into the concrete model type
 * given at construction, or build a default instance when the file or entry is absent. The Update
 * overloads load the current model and copy form values onto it by reflection, but write nothing;
 * the result must go through Set to reach disk. Each Set first lets Obscure restore obscured
 * fields that were left unmodified, then overwrites the file.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using SimsService.Package.Configuration.Models.Interfaces;
using SimsService.Package.Configuration.ObscureObject;

namespace SimsService.Package.Configuration.Models
{
    public class Config
    {
        /// <summary>
        /// Concrete model type used both to rebuild the Config payload and to create defaults;
        /// For&lt;C&gt; checks it against IConfigModel at compile time, the constructor does not.
        /// </summary>
        private readonly Type _configModelType;

        public readonly string PackageName;
        public string ConfigLocation { get; private set; }
        public string PackageLocation { get; set; }

        public static Config For<C>(string packageName, string configLocation, string packageLocation) where C : IConfigModel
        {
            return new Config(packageName, configLocation, packageLocation, typeof(C));
        }

        public Config(string packageName, string configLocation, string packageLocation, Type configModelType)
        {
            ConfigLocation = configLocation;
            PackageLocation = packageLocation;
            PackageName = packageName;
            _configModelType = configModelType;
        }

        public SingleConfigModel Get()
        {
            if (File.Exists(ConfigLocation))
            {
                // A file holding only null deserializes to null, which is why the default branch
                // below exists.
                SingleConfigModel configModel = JsonConvert.DeserializeObject<SingleConfigModel>(File.ReadAllText(ConfigLocation));
                if (configModel != null)
                {
                    // Config arrives as a generic JSON object, so it is written back to text and
                    // read again as _configModelType; the as cast gives null if that type does not
                    // implement IConfigModel.
                    configModel.Config = JsonConvert.DeserializeObject(configModel.Config.ToString(), _configModelType) as IConfigModel;
                }
                else configModel = new SingleConfigModel
                {
                    Config = Activator.CreateInstance(this._configModelType) as IConfigModel,
                    Type = _configModelType.AssemblyQualifiedName
                };

                return configModel;
            }

            return new SingleConfigModel
            {
                Config = Activator.CreateInstance(this._configModelType) as IConfigModel,
                Type = _configModelType.AssemblyQualifiedName
            };
        }

        /// <summary>
        /// The argument must be a SingleConfigModel or the cast below throws; the stored version is
        /// read first so its obscured values are available before the file is overwritten.
        /// </summary>
        public void Set(object config)
        {
            SingleConfigModel configModel = Get();

            // The incoming Config is changed in place, so the restored values are what gets
            // serialized below.
            Obscure.RestoreUnmodifiedObsecuredFields(configModel.Config, ((SingleConfigModel)config).Config);

            File.WriteAllText(ConfigLocation, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        public SingleConfigModel Update(dynamic form)
        {
            SingleConfigModel configModel = Get();

            // Changes only the in-memory copy.
            Update(form, configModel.Config);

            return configModel;
        }

        public SchoolConfigModel Update(Guid uid, dynamic form)
        {
            SchoolConfigModel configModel = Get(uid);

            Update(form, configModel.Config);

            return configModel;
        }

        public void Set(SchoolConfigModel schoolConfigModel)
        {
            // A missing file or one that deserializes to null starts from an empty collection, so
            // the first Set for any school creates the file.
            SchoolsConfigModel schoolsConfigModel = File.Exists(ConfigLocation) ? JsonConvert.DeserializeObject<SchoolsConfigModel>(File.ReadAllText(ConfigLocation)) ?? new SchoolsConfigModel() : new SchoolsConfigModel();

            var schoolConfig = schoolsConfigModel.GetTypedConfig(schoolConfigModel.Uid, _configModelType);
            // A school with no stored entry has nothing to restore from, so restoring is skipped.
            if (schoolConfig != null) Obscure.RestoreUnmodifiedObsecuredFields(schoolConfig, schoolConfigModel.Config);

            // update config
            schoolsConfigModel.UpdateConfig(schoolConfigModel);

            // The whole collection is rewritten, keeping every other school's entry.
            File.WriteAllText(ConfigLocation, JsonConvert.SerializeObject(schoolsConfigModel, Formatting.Indented));
        }

        /// <summary>
        /// Same flow as Get, but picks the entry for uid; a default entry carries the requested uid
        /// so a later Set stores it under that key.
        /// </summary>
        public SchoolConfigModel Get(Guid uid)
        {
            if (File.Exists(ConfigLocation))
            {
                SchoolsConfigModel configModel = JsonConvert.DeserializeObject<SchoolsConfigModel>(File.ReadAllText(ConfigLocation)) ?? new SchoolsConfigModel();
                SchoolConfigModel schoolConfigModel = configModel.GetByUid(uid);
                if (schoolConfigModel != null)
                {
                    schoolConfigModel.Config = JsonConvert.DeserializeObject(schoolConfigModel.Config.ToString(), _configModelType) as IConfigModel;
                }
                else
                {
                    schoolConfigModel = new SchoolConfigModel
                    {
                        Uid = uid,
                        Config = Activator.CreateInstance(this._configModelType) as IConfigModel,
                        Type = _configModelType.AssemblyQualifiedName
                    };
                }

                return schoolConfigModel;
            }

            return new SchoolConfigModel
            {
                Uid = uid,
                Config = Activator.CreateInstance(this._configModelType) as IConfigModel,
                Type = _configModelType.AssemblyQualifiedName
            };
        }

        /// <summary>
        /// Iterating form yields its keys; dotted keys go to SetProperty, others match a top-level
        /// property, where only bool, string and int are set and other types or unknown names are
        /// skipped. For key Enabled with value "true", bool.Parse sets true; text such as "yes"
        /// throws.
        /// </summary>
        private static void Update(dynamic form, object config)
        {
            foreach (var post in form)
            {
                if (post != null && post.Contains("."))
                {
                    SetProperty(post, config, form[post].Value);
                }
                else
                {
                    PropertyInfo propertyInfo = config.GetType().GetProperty(post);

                    if (propertyInfo != null)
                    {
                        var propertyType = propertyInfo.PropertyType;

                        if (propertyType == typeof(bool))
                        {
                            propertyInfo.SetValue(config, bool.Parse(form[post].Value));
                        }

                        if (propertyType == typeof(string))
                        {
                            propertyInfo.SetValue(config, form[post].Value);
                        }

                        if (propertyType == typeof(int))
                        {
                            propertyInfo.SetValue(config, int.Parse(form[post].Value));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For key "Smtp.Port" and value "25", the loop moves target to the Smtp object, then Port
        /// is set to Convert.ChangeType("25", int), giving 25; every segment must name an existing
        /// property.
        /// </summary>
        private static void SetProperty(string key, object target, object value)
        {
            var nested = key.Split('.');

            for (int i = 0; i < nested.Length - 1; i++)
            {
                var propertyInfo = target.GetType().GetProperty(nested[i]);
                target = propertyInfo.GetValue(target, null);

                if (target == null)
                {
                    // The message names the property type so the uninitialised nested object can
                    // be identified.
                    throw new Exception(string.Format("Not initialised object type: {0}", propertyInfo.PropertyType));
                }
            }

            var prop = target.GetType().GetProperty(nested.Last());
            prop.SetValue(target, Convert.ChangeType(value, prop.PropertyType), null);
        }
    }
}
