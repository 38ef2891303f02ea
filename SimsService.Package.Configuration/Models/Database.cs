/*
 * Holds one database's connection details; the Encryptor converter stores Username and Password as
 * base64 machine-protected text, and Obscure.Obj masks a non-empty Password.
 */
using SimsService.Package.Configuration.Models.Interfaces;
using SimsService.Package.Configuration.ObscureObject.Attributes;
using SimsService.Package.Configuration.Models.JsonConverters;
using Newtonsoft.Json;

namespace SimsService.Package.Configuration.Models
{
    /// <summary>
    /// Implementing IIdentifier makes Obscure recurse into Database properties, which then must not
    /// be null.
    /// </summary>
    public class Database : IIdentifier
    {
        /// <summary>
        /// RestoreUnmodifiedObsecuredFields pairs list entries by this value to restore masked
        /// passwords.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Database name
        /// </summary>
        public string DatabaseName { get; set; }
        /// <summary>
        /// Server name
        /// </summary>
        public string ServerName { get; set; }
        /// <summary>
        /// Database username
        /// </summary>
        [JsonConverter(typeof(Encryptor))]
        public string Username { get; set; }
        /// <summary>
        /// Database password
        /// </summary>
        [JsonConverter(typeof(Encryptor))]
        [Obscure]
        public string Password { get; set; }
    }
}
