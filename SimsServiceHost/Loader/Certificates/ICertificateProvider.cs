namespace SimsServiceHost.Loader.Certificates
{
    /// <summary>
    ///     Interface for certificate provider
    /// </summary>
    public interface ICertificateProvider
    {
        /// <summary>
        /// Gets the thumbprint of the MIS security certificate
        /// </summary>
        /// <returns>Certificate thumbprint</returns>
        string GetCertificateThumbprint();
    }
}
