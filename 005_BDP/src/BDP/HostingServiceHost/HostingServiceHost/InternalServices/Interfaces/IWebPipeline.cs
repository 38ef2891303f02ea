using System;
using System.Diagnostics.CodeAnalysis;

namespace SimsServiceHost.InternalServices
{
    /// <summary>
    ///     Interface over SimsServiceHost.ServiceHosting.WebPipeline
    /// </summary>
    [ExcludeFromCodeCoverage]
    public interface IWebPipeline : IDisposable
    {
        /// <summary>
        /// Starts this instance.
        /// </summary>
        void Start();
    }
}
