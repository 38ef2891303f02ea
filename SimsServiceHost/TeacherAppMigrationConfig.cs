/*
 * Pairs a name with an activation key, and the key goes through the Encryptor converter.
 */
using Newtonsoft.Json;
using SimsService.Package.Configuration.Models.JsonConverters;

internal class TeacherAppMigrationConfig
{
    public string Name { get; set; }

    [JsonConverter(typeof(Encryptor))]
    public string ActivationKey { get; set; }
}
