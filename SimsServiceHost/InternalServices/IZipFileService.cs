/*
 * Wraps Ionic.Zip: open an archive, find an entry by file name, and extract it into a memory
 * stream.
 */
using System.IO;
using Ionic.Zip;

namespace SimsServiceHost.InternalServices
{
    internal interface IZipFileService
    {
        ZipFile Read(string zipFilePath);

        ZipEntry GetContainedEntry(ZipFile zipFile, string fileName);

        MemoryStream Extract(ZipEntry zipEntry);
    }
}
