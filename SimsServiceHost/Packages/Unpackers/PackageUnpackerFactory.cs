/*
 * Chooses the unpacker for a package zip by reading its manifest.subservice entry, deserializing
 * that as a PackageManifest and mapping its Type string to a named IPackageUnpacker registration
 * in the Unity container. The zip is opened and closed again within the single call, before the
 * unpacker is returned.
 */
using System;
using System.IO;
using CuttingEdge.Conditions;
using Ionic.Zip;
using Unity;
using SimsServiceHost.InternalServices;
using SimsServiceHost.InternalServices.Exceptions;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Packages.Unpackers.Interfaces;

namespace SimsServiceHost.Packages.Unpackers
{
    internal class PackageUnpackerFactory : IPackageUnpackerFactory
    {
        private readonly ISerializer _serializer;
        private readonly IUnityContainer _unityContainer;
        private readonly IZipFileService _zipFileService;

        public PackageUnpackerFactory(ISerializer serializer, IUnityContainer unityContainer
            , IZipFileService zipFileService)
        {
            Condition.Requires(serializer, "serializer")
                     .IsNotNull();

            Condition.Requires(unityContainer, "unityContainer")
                     .IsNotNull();

            Condition.Requires(zipFileService, "zipFileService")
                .IsNotNull();

            _serializer = serializer;
            _unityContainer = unityContainer;
            _zipFileService = zipFileService;
        }

        public IPackageUnpacker GetUnpackingStategyForType(string zipFilePath)
        {
            // Checked before the zip is opened, so a null or blank path fails with an argument
            // exception rather than an I/O error.
            Condition.Requires(zipFilePath).IsNotNullOrWhiteSpace();

            using (var zip = _zipFileService.Read(zipFilePath))
            {
                var entry = _zipFileService.GetContainedEntry(zip, "manifest.subservice");

                if (entry != null)
                {
                    using (var stream = _zipFileService.Extract(entry))
                    {
                        var package = _serializer.Deserialize<PackageManifest>(stream);

                        if (package != null)
                        {
                            if (!String.IsNullOrWhiteSpace(package.Type))
                            {
                                // Matching is exact and case-sensitive: "Service" and
                                // "SimsService" share the ServicePackageUnpacker registration,
                                // while a value such as "service" reaches the default branch and
                                // raises NotSupportedException naming the type.
                                switch (package.Type)
                                {
                                    case "Tool":
                                        return _unityContainer.Resolve<IPackageUnpacker>("ToolPackageUnpacker");
                                    case "Service":
                                        return _unityContainer.Resolve<IPackageUnpacker>("ServicePackageUnpacker");
                                    case "SimsService":
                                        return _unityContainer.Resolve<IPackageUnpacker>("ServicePackageUnpacker");
                                    case "HostService":
                                        return _unityContainer.Resolve<IPackageUnpacker>("HostServicePackageUnpacker");
                                    default:
                                        throw new NotSupportedException(string.Format("This version of Sims Services Manager is unable to install this package type ({0}). Please upgrade Sims Services Manager.", package.Type));
                                }
                            }
                            else
                            {
                                // Reached when the manifest exists but its Type is null, empty or
                                // only whitespace.
                                throw new MalformedManifestException(package.Type);
                            }
                        }
                    }
                }

                // Reached when the manifest entry is absent or deserializes to null, since every
                // other path above returns or throws.
                throw new FileNotFoundException("Package manifest not found.", "manifest.subservice");
            }
        }
    }
}
