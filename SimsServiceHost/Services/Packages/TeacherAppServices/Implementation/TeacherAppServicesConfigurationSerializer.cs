/*
 * Converts a Teacher App activation key to and from its stored form by encrypting and decrypting
 * it with the injected ICryptoProvider.
 */
using System.Xml.Linq;
using CuttingEdge.Conditions;
using SimsService.Shared.SDK;

namespace SimsServiceHost.Services.Packages.TeacherAppServices.Implementation
{
    internal class TeacherAppServicesConfigurationSerializer : ITeacherAppServicesConfigurationSerializer
    {
        private readonly ICryptoProvider _cryptoProvider;

        public TeacherAppServicesConfigurationSerializer (ICryptoProvider cryptoProvider)
        {
            Condition.Requires(cryptoProvider, "settingsCryptoProvider").IsNotNull();
            _cryptoProvider = cryptoProvider;
        }

        /// <summary>
        /// Null, empty or whitespace keys return null instead of being encrypted; any other key is
        /// returned as the provider's ciphertext.
        /// </summary>
        string ITeacherAppServicesConfigurationSerializer.Serialise(string activationKey)
        {
            if (string.IsNullOrWhiteSpace(activationKey))
            {
                return null;
            }

            return Encrypt(activationKey);
        }

        string ITeacherAppServicesConfigurationSerializer.Deserialise(XElement serialisedData)
        {
            Condition.Requires(serialisedData, "serialisedData").IsNotNull();

            string activationKey = string.Empty;

            // An empty element yields string.Empty without calling the provider; otherwise the
            // element's text is decrypted.
            if (serialisedData != null && !serialisedData.IsEmpty) 
            { 
                activationKey = Decrypt(serialisedData.Value);
            }
            
            return activationKey;
        }

        private string Encrypt(string value)
        {   
            return _cryptoProvider.Encrypt(value);
        }

        /// <summary>
        /// The provider is called even for non-empty text that was not produced by Encrypt; any
        /// exception it raises propagates to the caller.
        /// </summary>
        private string Decrypt(string value)
        {
            return _cryptoProvider.Decrypt(value);
        }
    }
}
