namespace SimsServiceHost.InternalServices.Implementaton
{
    using System;
    using System.IO;
    using System.Linq;

    using CuttingEdge.Conditions;

    using Ionic.Zip;

    /// <summary>
    /// Provides storage-agnostic zip archive utilities methods.
    /// </summary>
    internal class ZipFileService : IZipFileService
    {
        /// <summary>
        /// Reads in a seekable zip archive from a specified file.
        /// </summary>
        /// <param name="zipFilePath">The zip file path to read.</param>
        /// <returns>A zip file.</returns>
        public ZipFile Read(string zipFilePath)
        {
            // Checking the content first means a non-zip file fails with an ArgumentException
            // rather than an exception from the zip library's Read.
            if (ZipFile.IsZipFile(zipFilePath))
            {
                // ZipFile is IDisposable and the caller owns the returned instance and must
                // dispose it.
                return ZipFile.Read(zipFilePath);
            }

            throw new ArgumentException("Provided file is not a valid Zip file.");
        }

        /// <summary>
        /// Retrieves a zip entry for a specified file name from a zip archive.
        /// </summary>
        /// <param name="zipFile">The zip file to retrieve the entry from.</param>
        /// <param name="fileName">The file name of the zip entry.</param>
        /// <returns>A zip entry.</returns>
        public ZipEntry GetContainedEntry(ZipFile zipFile, string fileName)
        {
            Condition.Requires(zipFile, "zipFile").IsNotNull();

            Condition.Requires(fileName, "fileName").IsNotNullOrWhiteSpace();

            // The match ignores case, so "Manifest.xml" finds "manifest.xml". Entry names carry
            // their folder path inside the archive. If names repeat, the first entry wins.
            var entry = zipFile.Entries.FirstOrDefault(zipEntry => zipEntry.FileName.Equals(fileName, StringComparison.InvariantCultureIgnoreCase));

            if (entry == null)
            {
                throw new FileNotFoundException(string.Format("Zip file does not contain the file named {0} or the structure is invalid.", fileName), fileName);
            }

            return entry;
        }

        /// <summary>
        /// Extracts a zip entry (file) from a zip archive onto a memory stream.
        /// </summary>
        /// <param name="zipEntry">A zip entry, typically from a zip archive file.</param>
        /// <returns>A memory stream.</returns>
        public MemoryStream Extract(ZipEntry zipEntry)
        {
            Condition.Requires(zipEntry, "zipEntry").IsNotNull();

            var manifestStream = new MemoryStream();

            zipEntry.Extract(manifestStream);
            // Rewind so the caller reads from the start. Without this the position stays at the
            // end and reads return nothing. The caller owns the stream.
            manifestStream.Seek(0, SeekOrigin.Begin);

            return manifestStream;
        }
    }
}
