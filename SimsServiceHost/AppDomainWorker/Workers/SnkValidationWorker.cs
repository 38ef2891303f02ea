/*
 * Checks that a plugin folder holds exactly one assembly marked with ServiceAttribute, that its
 * public key matches the key of the assembly containing this worker, and that its strong-name
 * signature verifies. As a MarshalByRefObject it can be created inside a separate AppDomain
 * through AppDomainRunner and called from the host.
 */
namespace SimsServiceHost.AppDomainWorker.Workers
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using Mono.Security;

    using SimsService;
    using SimsService.Loaders;
    using SimsService.Utils;

    internal class SnkValidationWorker : MarshalByRefObject
    {
        public bool Validate(string path)
        {
            if (Directory.Exists(path) == false)
            {
                return false;
            }

            // SingleOrDefault returns null when no assembly carries ServiceAttribute, but throws
            // when more than one does.
            var serviceAssembly = AssemblyFinder.AssembliesFromPath(path, s => s.GetCustomAttributesData().Any(data => data.AttributeType == typeof(ServiceAttribute))).SingleOrDefault();

            if (serviceAssembly == null)
            {
                return false;
            }

            return ValidateAssemblySnk(serviceAssembly);
        }

        private static bool ValidateAssemblySnk(Assembly assembly)
        {
            var byteArrayAsString = BitConverter.ToString(assembly.GetName().GetPublicKey());

            // Keys are compared as BitConverter hex strings, and the signature check reads the
            // assembly file at its Location.
            return BitConverter.ToString(Assembly.GetAssembly(typeof(SnkValidationWorker)).GetName().GetPublicKey()) == byteArrayAsString
                && (byteArrayAsString.Length == 0 || new StrongName(assembly.GetName().GetPublicKey()).Verify(assembly.Location));
        }
    }
}
