namespace SimsServiceHost.Patches.Model
{
    /// <summary>
    /// Enum to represent the verification status
    /// </summary>
    public enum VerificationStatus
    {
        /// <summary>
        /// The certificate is valid
        /// </summary>
        Valid,
        /// <summary>
        /// The certificate is invalid
        /// </summary>
        Invalid,
        /// <summary>
        /// The file cannot be found
        /// </summary>
        FileNotFound,
        /// <summary>
        /// The signature file cannot be found
        /// </summary>
        SignatureFileNotFound,
        /// <summary>
        /// Unable to get the cryptographic service provider
        /// </summary>
        CryptoServiceProviderUnavailable
    }
}
