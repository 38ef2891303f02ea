using System;

namespace SimsService.Loaders
{
    /// <summary>
    /// The entry point a <see cref="Runner.ServiceRunner"/> creates in its child domain. The object returned by
    /// <see cref="Load"/> is disposed when the runner is.
    /// </summary>
    public interface IApplicationLoader : IDisposable
    {
        IDisposable Load();
    }
}
