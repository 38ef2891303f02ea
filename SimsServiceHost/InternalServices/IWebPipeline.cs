using System;
using System.Diagnostics.CodeAnalysis;

namespace SimsServiceHost.InternalServices
{
    /// <summary>
    ///     Interface over SimsServiceHost.ServiceHosting.WebPipeline
    /// </summary>
    public interface IWebPipeline : IDisposable
    {
        /// <summary>
        /// Starts this instance.
        /// </summary>
        void Start();
    }
}
