using System.IO;
using System.Security.Cryptography;
using SimsServiceHost.Patches.Model;

namespace SimsServiceHost.Patches.Implementation
{
    public class SignatureVerifier : ISignatureVerifier
    {
        /// <summary>
        /// RSA public key in the XML form that FromXmlString reads; every file is verified against
        /// this one key.
        /// </summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>yWV9BdetYxv5p9JYe+GPyYWfJxhKK0vT1OoVlLMB6ZMU8mlMAyJesdpAR8hO7vomT2aOxEWquE58iXDfEE9RVu6UDfxIzbuPveLCBfCNn3GxqMHne4G38wySStZ31QmU4BhQy9tz0MuUNLW/N5ILY01jzM7K67T5KBYkD/4SUwU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public VerificationStatus VerifySignature(string filename)
        {
            //load the file
            if (!File.Exists(filename))
            {
                return VerificationStatus.FileNotFound;
            }

            //load the signature
            if (!File.Exists(filename + ".signature"))
            {
                return VerificationStatus.SignatureFileNotFound;
            }

            //hash the file
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                // The signature is read whole, while the data file is streamed into the hash.
                var signature = File.ReadAllBytes(filename + ".signature");
                var hash = new SHA1Managed().ComputeHash(stream);

                //Load RSA key
                RSACryptoServiceProvider key;
                try
                {
                    // Creation is retried with UseMachineKeyStore set first to false and then to
                    // true; that property is static, so whichever value succeeds stays in force
                    // for every later RSACryptoServiceProvider in the process.
                    key = new RSACryptoServiceProvider();
                }
                catch
                {
                    try
                    {
                        RSACryptoServiceProvider.UseMachineKeyStore = false;
                        key = new RSACryptoServiceProvider();
                    }
                    catch
                    {
                        try
                        {
                            RSACryptoServiceProvider.UseMachineKeyStore = true;
                            key = new RSACryptoServiceProvider();
                        }
                        catch
                        {
                            return VerificationStatus.CryptoServiceProviderUnavailable;
                        }
                    }
                }

                key.FromXmlString(PublicKey);

                //Verify file checksum
                var deformatter = new RSAPKCS1SignatureDeformatter(key);
                // SHA1 must match the hash computed above; the result is Valid only when the
                // signature matches that hash under the embedded key, and any mismatch gives
                // Invalid.
                deformatter.SetHashAlgorithm("SHA1");

                // ReSharper disable once AssignNullToNotNullAttribute
                return deformatter.VerifySignature(hash, signature) ? VerificationStatus.Valid : VerificationStatus.Invalid;
            }
        }
    }
}
