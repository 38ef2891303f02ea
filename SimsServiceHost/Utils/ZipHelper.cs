/*
 * Reads entries of a zip file on disk: it checks whether an entry name exists, runs predicates
 * over entry streams, and deserializes a named JSON entry into a typed object. Every method opens
 * the archive read-only and closes it before returning, so streams handed to callbacks are valid
 * only during the call.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SimsServiceHost.Utils
{
    public static class ZipHelper
    {
        public static bool ValidateJsonInZip<T>(string zip, string fileName, Predicate<T> predicate)
        {
            var file = GetFileFromZip<T>(zip, fileName);
            return predicate(file);
        }

        public static bool ValidateFileInZip(string zip, Predicate<Stream> predicate)
        {
            // A filter that accepts every entry, so this passes when any entry's stream satisfies
            // the predicate.
            return ValidateFileInZip(zip, stream => true, predicate);
        }

        public static bool ContainsFileInZip(string zip, string name)
        {
            // Matches Name, the file name without folders, so "a/b.json" counts for the name
            // "b.json"; ReadFile instead needs the full entry path.
            using (var zipArchive = ZipFile.Open(zip, ZipArchiveMode.Read))
                return zipArchive.Entries.Any(entry => entry.Name == name);
        }

        public static bool ValidateFileInZip(string zip, Predicate<ZipArchiveEntry> filter, Predicate<Stream> validation)
        {
            // Any stops at the first entry that passes, and an archive with no matching entry
            // returns false.
            using (var zipArchive = ZipFile.Open(zip, ZipArchiveMode.Read))
                if (zipArchive.Entries.Where(filter.Invoke).Any(x => x.Validate(validation)))
                {
                    return true;
                }
            return false;
        }

        public static bool Validate(this ZipArchiveEntry entry, Predicate<Stream> predicate)
        {
            using (var stream = entry.Open())
            {
                return predicate(stream);
            }
        }
        
        public static T GetFileFromZip<T>(string zip, string fileName)
        {
            return ReadFile(zip, fileName, stream => stream.DeserializeFromStream<T>());
        }

        public static T ReadFile<T>(string zip, string fileName, Func<Stream, T> readStream)
        {
            using (var zipArchive = ZipFile.Open(zip, ZipArchiveMode.Read))
            {
                // GetEntry matches the full path inside the archive; a missing entry throws a
                // plain Exception naming the file instead of returning null.
                var entry = zipArchive.GetEntry(fileName);
                if (entry == null)
                {
                    throw new Exception(string.Format("{0} file does not exist.", fileName));
                }

                using (var stream = entry.Open())
                {
                    return readStream(stream);
                }
            }
        }
        
        public static T GetObjectFromZip<T>(string zip, string fileName)
        {
            return GetObjectFromZip<T, T>(zip, fileName, arg => arg);
        }

        public static TO GetObjectFromZip<T, TO>(string zip, string fileName, Func<T, TO> buildObject)
        {
            return buildObject(GetFileFromZip<T>(zip, fileName));
        }
    }
}
