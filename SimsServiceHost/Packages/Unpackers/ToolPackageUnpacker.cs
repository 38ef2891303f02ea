/*
 * Constructs the tool package unpacker from a file system provider, which must not be null, and a
 * zip service, keeping both in readonly fields.
 */
using CuttingEdge.Conditions;
using SimsServiceHost.Common;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Enums;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Packages.Unpackers.Interfaces;

namespace SimsServiceHost.Packages.Unpackers
{
    internal partial class ToolPackageUnpacker : IPackageUnpacker
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IZipFileService _zipFileService;

        public ToolPackageUnpacker(IFileSystemProvider fileSystemProvider, IZipFileService zipFileService)
        {
            // A null provider throws here, before either field is set.
            Condition.Requires(fileSystemProvider, "localDataPathProvider")
                     .IsNotNull();

            Condition.Requires(fileSystemProvider, "zipFileService")
                     .IsNotNull();

            _fileSystemProvider = fileSystemProvider;
            _zipFileService = zipFileService;
        }
    }
}
