/*
 * A four-part version number (major, major revision, minor, minor revision), each part a UInt16.
 * Equality, hashing, CompareTo and the relational operators all use ToLong, which packs the parts
 * into one 64-bit value. Strings are read three ways: the string constructor takes the last four
 * dot-separated segments, Parse fills missing or bad segments with zero, and TryParse accepts only
 * exactly four valid segments.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common
{
    [DataContract]
    public class Version : IComparable
    {
        /// <summary>
        /// Leaves every part at 0, giving 0.0.0.0.
        /// </summary>
        public Version()
        {
            
        }

        public Version(UInt16 majorVersion, UInt16 majorVersionRevision, UInt16 minorVersion, UInt16 minorVersionRevision)
        {
            MajorVersion = majorVersion;
            MajorVersionRevision = majorVersionRevision;
            MinorVersion = minorVersion;
            MinorVersionRevision = minorVersionRevision;
        }

        public Version(string versionQualifiedName)
        {
            // Only the last four segments are read, so a qualified name such as
            // 'Pkg.Name.7.1.200.3' yields 7.1.200.3. Convert.ToUInt16 throws on a non-numeric
            // segment or one above 65535.
            var versionSegments = versionQualifiedName.Split('.');
            MajorVersion = Convert.ToUInt16(versionSegments[versionSegments.Length - 4]);
            MajorVersionRevision = Convert.ToUInt16(versionSegments[versionSegments.Length - 3]);
            MinorVersion = Convert.ToUInt16(versionSegments[versionSegments.Length - 2]);
            MinorVersionRevision = Convert.ToUInt16(versionSegments[versionSegments.Length - 1]);
        }
        
        public Version(Version src)
        {
            if (ReferenceEquals(src, null))
            {
                throw new ArgumentException("Parameter Is Null", "src");
            }
           
            this.MajorVersion = src.MajorVersion;
            
            this.MajorVersionRevision = src.MajorVersionRevision;
           
            this.MinorVersion = src.MinorVersion;
            
            this.MinorVersionRevision = src.MinorVersionRevision;
        }

        public static Version Parse(string version)
        {
            // Null or empty input returns null instead of throwing.
            if (string.IsNullOrEmpty(version))
            {
                return null;
            }

            var versionSegments = version.Split('.');
            var majorVersion = ParseVersionSegment(versionSegments, 0);
            var majorVersionRevision = ParseVersionSegment(versionSegments, 1);
            var minorVersion = ParseVersionSegment(versionSegments, 2);
            var minorVersionRevision = ParseVersionSegment(versionSegments, 3);

            return new Version(majorVersion, majorVersionRevision, minorVersion, minorVersionRevision);
        }

        public static bool TryParse(string version, out Version result)
        {
            var versionSegments = (version ?? string.Empty).Split('.');
            UInt16 segment;
            // Parse runs only when the string has exactly four segments that all parse as UInt16.
            // So '7.1.200' and '7.1.200.70000' both return false with a null result.
            result = versionSegments.Length == 4 && Array.TrueForAll(versionSegments, s => UInt16.TryParse(s, out segment))
                ? Parse(version)
                : null;
            return !ReferenceEquals(result, null);
        }

        private static UInt16 ParseVersionSegment(IList<string> versionSegments, int index)
        {
            UInt16 value;
            return versionSegments.Count > index && UInt16.TryParse(versionSegments[index], out value) ? value : (UInt16)0;
        }
        
        [DataMember]
        public UInt16 MajorVersion { get; set; }
        [DataMember]
        public UInt16 MajorVersionRevision { get; set; }
        [DataMember]
        public UInt16 MinorVersion { get; set; }
        [DataMember]
        public UInt16 MinorVersionRevision { get; set; }


        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}", MajorVersion, MajorVersionRevision, MinorVersion,
                                 MinorVersionRevision);
        }

        public UInt64 ToLong()
        {
            return ((((UInt64)this.MajorVersion) << 48) | (((UInt64)this.MajorVersionRevision) << 32) | (((UInt64)this.MinorVersion) << 16) | ((UInt64)this.MinorVersionRevision));
        }

        public static bool operator >(Version a, Version b)
        {
            return (a.ToLong() > b.ToLong());
        }

        public static bool operator >=(Version a, Version b)
        {
            return ( a.ToLong() >= b.ToLong());
        }

        public static bool operator <(Version a, Version b)
        {
            return (a.ToLong() < b.ToLong());
        }

        public static bool operator <=(Version a, Version b)
        {
            return (a.ToLong() <= b.ToLong());
        }

        public static bool operator ==(Version a, Version b)
        {
            // ReferenceEquals avoids calling this operator recursively; two nulls are equal, and a
            // null never equals a version.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(Version a, Version b)
        {
            return !(a == b);
        }


        public override int GetHashCode()
        {
            // Equal versions have equal packed values, so hashing ToLong keeps GetHashCode
            // consistent with Equals.
            return ToLong().GetHashCode();
        }

        public int CompareTo(object obj)
        {
            return ToLong().CompareTo(((Version)obj).ToLong());
        }

        public override bool Equals(object obj)
        {
            var version = obj as Version;
            return !ReferenceEquals(version, null) && version.ToLong() == this.ToLong();
        }
    }
}
