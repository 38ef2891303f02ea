using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SimsService.Package.Configuration.Models.JsonConverters
{
    /// <summary>
    /// A JsonConverter that can be applied to properties to encrypt json serialized string
    /// on write and to decrypt on json deserialization on property read.
    /// </summary>
    public class Encryptor : JsonConverter
    {
        /// <summary>
        /// Entropy to add more complexity to encryption so the value cannot be easily decrypted
        /// </summary>
        private readonly byte[] _entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        /// <summary>
        /// Read and deserialize the plain text which was 'Protected'. 
        /// </summary>
        /// <returns>plain text object of type <see cref="objectType"/></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // Return null from reader if there is no passed value
            if (reader.Value == null)
            {
                return null;
            }

            var jsonString = reader.Value.ToString();

            // A JsonReaderException from any parse above means the text is not valid JSON, such as
            // an unquoted word, so the text is returned as the value.
            try
            {
                // Fallback order: text that is not base64 raises FormatException, and text that
                // fails to decrypt raises CryptographicException. Both are then read as plain
                // JSON.
                try
                {
                    // If the string is not base 64 encoded properly, it will throw an exception.
                    // We have then got an unencrypted value. Return the unencrypted value.
                    var bytes = Convert.FromBase64String(jsonString);

                    // If this value is not encrypted, it will throw an exception.   
                    byte[] originalBinaryData = ProtectedData.Unprotect(bytes, _entropy, DataProtectionScope.LocalMachine);

                    // The decrypted bytes hold the JSON that WriteJson produced. For example, a
                    // string is stored with its quotes, so it is deserialised again to get the
                    // value.
                    jsonString = Encoding.UTF8.GetString(originalBinaryData);
                    return JsonConvert.DeserializeObject(jsonString, objectType);
                }
                catch (CryptographicException)
                {
                    return JsonConvert.DeserializeObject(jsonString, objectType);
                }
                catch (FormatException)
                {
                    // the string is not base64 encoded, to its already unencrypted.
                    // Return the original json string.
                    return JsonConvert.DeserializeObject(jsonString, objectType);
                }
            }
            catch (JsonReaderException)
            {
                // Probably a string with quotes, return as is
                return jsonString;
            }
            catch (Exception ex)
            {
                // Only the message is kept; the original exception is not attached.
                throw new Exception($"Error decrypting. Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Serialize and write the object passed as a json string, which is then encrypted.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            try
            {
                // Do not use sims SJM's as they are keyed to a specific machine
                var jsonString = JsonConvert.SerializeObject(value);

                // LocalMachine scope means values written here decrypt only on the same machine,
                // for any account on it.
                var str = Convert.ToBase64String(
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(jsonString), _entropy,
                        DataProtectionScope.LocalMachine));
                // The value is always written as a single base64 string, whatever the property
                // type.
                writer.WriteValue(str);
            }
            catch (Exception ex)
            {
                throw new ArgumentException($"Error encrypting. Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Can convert objects using this converter?
        /// </summary>
        /// <param name="objectType">object type passed to be checked for conversion support</param>
        /// <returns>whether or not this converter is suitable for passed object</returns>
        public override bool CanConvert(Type objectType)
        {
            // Returning true lets the converter handle whatever property type it is attached to.
            return true;
        }
    }
}
