/*
 * Tests the Config class, which turns posted configuration forms into models, validates them and
 * saves them to a JSON file. It handles both a single configuration and one configuration per
 * school keyed by a GUID. The model types and the Form and FormValue pair imitate what the
 * configuration site posts: keys are enumerated and each is read through the indexer as a Value.
 * Each test works on its own temporary file, which Dispose deletes. The password tests show that a
 * password shown as asterisks and posted back unchanged keeps the stored value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Newtonsoft.Json;
using SimsService.Package.Configuration.Models;
using SimsService.Package.Configuration.Models.Interfaces;
using SimsService.Package.Configuration.Models.JsonConverters;
using SimsService.Package.Configuration.ObscureObject;
using SimsService.Package.Configuration.ObscureObject.Attributes;
using Xunit;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// Name is required. Password is written through the Encryptor converter when serialised and
    /// masked by Obscure when shown.
    /// </summary>
    public class TestConfig : ConfigModel
    {
        [Required]
        public string Name { get; set; }

        [JsonConverter(typeof(Encryptor))]
        [Obscure]
        public string Password { get; set; }
    }

    /// <summary>
    /// The property holds a nested object, so posted keys take the dotted form Schedule.Enabled and
    /// Schedule.Hour.
    /// </summary>
    public class ScheduledConfig : ConfigModel
    {
        public Schedule Schedule { get; set; } = new Schedule();
    }

    public class Schedule : IIdentifier
    {
        public string Uid { get; set; }

        public bool Enabled { get; set; }

        public int Hour { get; set; }
    }

    /// <summary>
    /// A posted form as the configuration site hands it to Config: the keys, and a Value for each.
    /// </summary>
    public class Form : IEnumerable<string>
    {
        private readonly Dictionary<string, string> _values;

        public Form(Dictionary<string, string> values)
        {
            _values = values;
        }

        /// <summary>
        /// Each read builds a new FormValue. A key that is not in the dictionary throws
        /// KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public FormValue this[string key] => new FormValue { Value = _values[key] };

        public IEnumerator<string> GetEnumerator() => _values.Keys.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FormValue
    {
        public string Value { get; set; }
    }

    public class ConfigTests : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), "ssm-config-" + Guid.NewGuid().ToString("N") + ".Configuration.json");

        public void Dispose()
        {
            File.Delete(_file);
        }

        private static Form Posted(string name, string password)
        {
            return new Form(new Dictionary<string, string> { { "Name", name }, { "Password", password } });
        }

        [Fact]
        public void SingleConfigurationKeepsTheObscuredPasswordOnSave()
        {
            var config = new Config("test.package", _file, Path.GetTempPath(), typeof(TestConfig));

            // An empty name fails the Required check, and the first validation error names the
            // Name property.
            var model = config.Update(Posted("", "secret"));
            Assert.False(model.Valid());
            Assert.Equal("Name", model.ValidationResult.ValidationErrors[0].PropertyName);

            model = config.Update(Posted("Admin", "secret"));
            Assert.True(model.Valid());
            config.Set(model);
            Assert.DoesNotContain("secret", File.ReadAllText(_file));
            // The file holds no plain password, and when read through Obscure.Obj the stored
            // password shows as the asterisk marker.
            Assert.Equal(Obscure.Asterisk, ((TestConfig)Obscure.Obj<object>(config.Get().Config)).Password);

            // Posting the marker back updates the name but keeps the stored password.
            config.Set(config.Update(Posted("Office", Obscure.Asterisk)));
            var saved = (TestConfig)config.Get().Config;
            Assert.Equal("Office", saved.Name);
            Assert.Equal("secret", saved.Password);
        }

        [Fact]
        public void SchoolConfigurationKeepsTheObscuredPasswordOnSave()
        {
            var config = new Config("test.package", _file, Path.GetTempPath(), typeof(TestConfig));
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();

            // Two schools are saved under separate GUIDs in the same file.
            config.Set(config.Update(first, Posted("Admin", "secret")));
            config.Set(config.Update(second, Posted("Head", "other")));
            Assert.Equal(Obscure.Asterisk, ((TestConfig)Obscure.Obj<object>(config.Get(first).Config)).Password);

            config.Set(config.Update(first, Posted("Office", Obscure.Asterisk)));
            var saved = (TestConfig)config.Get(first).Config;
            Assert.Equal("Office", saved.Name);
            Assert.Equal("secret", saved.Password);
            // Updating the first school leaves the second school's password untouched, and the
            // file holds exactly two schools when read as SchoolsConfigModel.
            Assert.Equal("other", ((TestConfig)config.Get(second).Config).Password);
            Assert.Equal(2, JsonConvert.DeserializeObject<SchoolsConfigModel>(File.ReadAllText(_file)).Schools.Count);
        }

        [Fact]
        public void SchoolConfigurationIsSavedIntoAnEmptyFile()
        {
            // An existing but empty file does not stop a school from being saved.
            File.WriteAllText(_file, "");
            var config = new Config("test.package", _file, Path.GetTempPath(), typeof(TestConfig));
            var uid = Guid.NewGuid();

            config.Set(config.Update(uid, Posted("Admin", "secret")));

            Assert.Equal("Admin", ((TestConfig)config.Get(uid).Config).Name);
        }

        [Fact]
        public void NestedBoolAndIntArePostedAndSaved()
        {
            var config = new Config("test.package", _file, Path.GetTempPath(), typeof(ScheduledConfig));

            // Text values for a bool and an int arrive in the nested properties typed as true and
            // 6.
            config.Set(config.Update(new Form(new Dictionary<string, string> { { "Schedule.Enabled", "true" }, { "Schedule.Hour", "6" } })));

            var saved = (ScheduledConfig)config.Get().Config;
            Assert.True(saved.Schedule.Enabled);
            Assert.Equal(6, saved.Schedule.Hour);
        }
    }
}
