/*
 * Describes one package: its identity, version, update URL and how it is run.
 */
using System;

namespace SimsServiceHost.Common.Models
{
    internal class PackageManifest
    {
        public string FullyQualifiedName { get; set; }
        public string FullyQualifiedVersionedName
        {
            // Name and version joined by a dot, e.g. A.B with 1.2 gives A.B.1.2; a null Version
            // leaves a trailing dot.
            get { return string.Format("{0}.{1}",FullyQualifiedName, Version); }
        }

        public Version Version { get; set; }
        public string UpdateUrl { get; set; }
        public bool RestartOnError { get; set; }
        public string Type { get; set; }
        public int StartupWindowMs { get; set; }
        public string FriendlyName { get; set; }
    }
}
