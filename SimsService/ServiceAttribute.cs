using System;

namespace SimsService
{
    /// <summary>
    /// Marks the main assembly of a package: the one that holds its <see cref="Loaders.IApplicationLoader"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ServiceAttribute : Attribute
    {
    }
}
