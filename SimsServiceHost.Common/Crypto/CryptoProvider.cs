/*
 * Encrypts and decrypts strings with Windows DPAPI at machine scope, handing out and taking in
 * Base64 text. The same entropy bytes must be used in both directions, and data protected on one
 * machine cannot be unprotected on another. IsEncrypted tests a value by trying to decrypt it.
 * AreCredentialsEncrypted uses that test to encrypt a plaintext XML child in place, and it returns
 * false when it had to.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SimsService.Shared.SDK;

namespace SimsServiceHost.Common.Crypto
{
    public class CryptoProvider : ICryptoProvider, ICryptoHelper
    {
        private readonly byte[] _entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        public string Encrypt(string plainValue)
        {
            // A null input is treated as empty, so Encrypt(null) later decrypts to an empty
            // string.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainValue ?? string.Empty),
                _entropy,
                DataProtectionScope.LocalMachine));
        }

        public string Decrypt(string cipherValue)
        {
            if (string.IsNullOrEmpty(cipherValue))
                throw new ArgumentException("Parameter is Null or Empty", nameof(cipherValue));

            var bytesToUnprotect = Convert.FromBase64String(cipherValue);
            return Decrypt(bytesToUnprotect);
        }

        public string Decrypt(byte[] bytesToUnprotect)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytesToUnprotect,
                _entropy,
                DataProtectionScope.LocalMachine));
        }

        public bool IsEncrypted(string value)
        {
            // Any value that decrypts counts as encrypted. Null or empty input lands in the
            // ArgumentException branch, non-Base64 text in the FormatException branch, and bytes
            // that DPAPI rejects in the CryptographicException branch.
            try
            {
                Decrypt(value);
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public bool AreCredentialsEncrypted(XElement credentialsElement, string nodeName)
        {
            var credsEncrypted = true;
            var element = credentialsElement.Element(nodeName);
            if (!IsEncrypted(element.Value))
            {
                element.Value = Encrypt(element.Value);
                credsEncrypted = false;
            }

            return credsEncrypted;
        }
    }
}
