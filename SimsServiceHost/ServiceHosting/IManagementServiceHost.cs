using System.Diagnostics.CodeAnalysis;

namespace SimsServiceHost.ServiceHosting
{
    /// <summary>
    /// Starts and stops the hosted management endpoints together.
    /// </summary>
    internal interface IManagementServiceHost
    {
        /// <summary>
        ///     Opens the connection to the service so it is ready to accept incoming calls
        /// </summary>
        void Start();

        /// <summary>
        ///     Closes the connection to the service.
        /// </summary>
        void Stop();
    }
}
