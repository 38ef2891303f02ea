using System;

namespace SimsService.Runner
{
    public class ServiceParameter
    {
        /// <summary>
        /// The folder of the child domain: it holds the <see cref="Loaders.IApplicationLoader"/> and its dependencies.
        /// </summary>
        public string ApplicationBase { get; set; }

        /// <summary>
        /// The child domain's name.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Runs in the calling domain at the end of <see cref="ServiceRunner.Start"/>, once the loader is loading in the child.
        /// </summary>
        public Action<ServiceRunner> PostStartAction { get; set; }
    }
}
