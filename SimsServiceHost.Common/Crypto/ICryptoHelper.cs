/*
 * The testing and in-place encryption half of CryptoProvider, without Encrypt or Decrypt.
 */
using System.Xml.Linq;

namespace SimsServiceHost.Common.Crypto
{
    public interface ICryptoHelper
    {
        bool IsEncrypted(string value);
        bool AreCredentialsEncrypted(XElement credentialsElement, string nodeName);
    }
}
