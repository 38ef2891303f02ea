/*
 * Pairs a list of package fully qualified names with a schema version, and compares two such pairs
 * by value.
 */
using System.Collections.Generic;
using System.Linq;

namespace SimsServiceHost.Common.Services.Model
{
    public class SimsAvailablePackagesAndSchemaVersion : System.IEquatable<SimsAvailablePackagesAndSchemaVersion>
    {
        readonly IEnumerable<string> _fullyQualifiedNames;
        readonly Version _schemaVersion;

        public SimsAvailablePackagesAndSchemaVersion(IEnumerable<string> fullyQualifiedNames, Version schemaVersion)
        {
            _fullyQualifiedNames = fullyQualifiedNames;
            _schemaVersion = schemaVersion;
        }

        public IEnumerable<string> FullyQualifiedNames { get { return _fullyQualifiedNames; } }
        public Version SchemaVersion { get { return _schemaVersion; } }

        public bool Equals(SimsAvailablePackagesAndSchemaVersion other)
        {
            // SequenceEqual makes order matter, so the lists [a, b] and [b, a] differ. The Version
            // == operator treats two null schema versions as equal.
            return this.FullyQualifiedNames.SequenceEqual(other.FullyQualifiedNames) &&
                   this.SchemaVersion == other.SchemaVersion;
        }
    }
}
