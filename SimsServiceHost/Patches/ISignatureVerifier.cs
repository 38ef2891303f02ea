using SimsServiceHost.Patches.Model;

namespace SimsServiceHost.Patches
{
    /// <summary>
    /// Interface defining the verification of a signature
    /// </summary>
    public interface ISignatureVerifier
    {
        /// <summary>
        /// Determines the signature status
        /// </summary>
        /// <param name="filename">the filename to verify</param>
        /// <returns>the verification status</returns>
        VerificationStatus VerifySignature(string filename);
    }
}
