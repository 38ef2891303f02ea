/*
 * Serves the package configuration web pages through Nancy. The GET routes render the whole
 * configuration or the configuration for one school identified by GUID. The POST routes rebuild a
 * model from the submitted form and validate it. A valid model is persisted through Config.Set,
 * followed by a ConfigurationSavedEvent carrying the package name. A download route streams files,
 * limited to the package folder. Obscure.Obj is applied to a model's Config before every view is
 * returned.
 */
using System;
using System.IO;
using Nancy;
using Nancy.Responses;
using SimsService.Messaging;
using SimsService.Package.Configuration.Events;
using SimsService.Package.Configuration.Models;
using SimsService.Package.Configuration.ObscureObject;

namespace SimsService.Package.Configuration.Host.Modules
{
    public class ConfigurationModule : NancyModule
    {
        public ConfigurationModule(Config configuration)
        {
            Get["/"] = parameters =>
            {
                var config = configuration.Get();
                Obscure.Obj<object>(config.Config);

                return View["Master", config];
            };

            Get["/{uid}"] = parameters =>
            {
                // new Guid throws a FormatException when the uid segment is not a GUID.
                SchoolConfigModel schoolConfigModel = configuration.Get(new Guid(parameters.uid));
                Obscure.Obj<object>(schoolConfigModel.Config);

                return View["MasterWithSchool", schoolConfigModel];
            };

            Post["/Save"] = parameters =>
            {
                SingleConfigModel singleGroupConfigModel = configuration.Update(Request.Form);

                // Validation happens before Set, so an invalid form is neither saved nor
                // announced.
                if (!singleGroupConfigModel.Valid())
                {
                    Negotiate.WithStatusCode(HttpStatusCode.UnprocessableEntity);
                    Obscure.Obj<object>(singleGroupConfigModel.Config);
                    return View["Master", singleGroupConfigModel];
                }
                configuration.Set(singleGroupConfigModel);
                EventAggregator.SendMessage(new ConfigurationSavedEvent { FullyQualifiedName = configuration.PackageName });
                // Set receives the model before Obscure.Obj touches its Config.
                Obscure.Obj<object>(singleGroupConfigModel.Config);
                return View["Master", singleGroupConfigModel];
            };

            Post["/SaveSingleSchool"] = parameters =>
            {
                // The school id comes from the form field Uid, not from the route.
                var uid = new Guid(Request.Form.Uid);

                SchoolConfigModel singleGroupConfigModel = configuration.Update(uid, Request.Form);

                if (!singleGroupConfigModel.Valid())
                {
                    Negotiate.WithStatusCode(HttpStatusCode.UnprocessableEntity);
                    Obscure.Obj<object>(singleGroupConfigModel.Config);
                    return View["MasterWithSchool", singleGroupConfigModel];
                }
                configuration.Set(singleGroupConfigModel);
                EventAggregator.SendMessage(new ConfigurationSavedEvent { FullyQualifiedName = configuration.PackageName });
                // Unlike /Save, a successful save returns a bare 200 with no view.
                return new Response { StatusCode = HttpStatusCode.OK };
            };

            Get["/Download/{filename}"] = parameters =>
            {
                try
                {
                    if (parameters.filename != null)
                    {
                        string fileName = parameters.filename;

                        if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(configuration.PackageLocation))
                        {
                            var basePath = Path.GetFullPath(configuration.PackageLocation);
                            // GetFullPath resolves ".." segments, and Path.Combine returns an
                            // absolute fileName unchanged. Both cases are then caught by the
                            // containment check. Example: base C:\pkg with "..\x.txt" resolves to
                            // C:\x.txt and gets a 404.
                            var filePath = Path.GetFullPath(Path.Combine(basePath, fileName));

                            if (!IsInsideFolder(basePath, filePath))
                                return HttpStatusCode.NotFound;

                            // Opening a missing or unreadable file throws here. The catch below
                            // turns that into a 404.
                            var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                            fileStream.Seek(0, SeekOrigin.Begin);

                            // AsAttachment names the download after the requested fileName.
                            if (File.Exists(filePath))
                                return new StreamResponse(() => fileStream, MimeTypes.GetMimeType(filePath)).AsAttachment(
                                    fileName);
                        }
                    }
                }
                catch (Exception)
                {
                    return HttpStatusCode.NotFound;
                }

                return HttpStatusCode.NotFound;
            };
        }

        /// <summary>
        /// A separator is appended before the prefix test so a sibling folder is not mistaken for
        /// the base. Example: "C:\pkg" becomes "C:\pkg\", which "C:\pkg2\a.txt" does not start
        /// with. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var prefix = folder.EndsWith(Path.DirectorySeparatorChar.ToString()) || folder.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                ? folder
                : folder + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
