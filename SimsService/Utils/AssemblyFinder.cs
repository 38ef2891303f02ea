using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SimsService.Utils
{
    public static class AssemblyFinder
    {
        /// <summary>
        /// Loads the assemblies (*.dll, *.exe) of a folder into the current domain and returns those the predicate accepts.
        /// Files that are not .NET assemblies or cannot be loaded are skipped.
        /// </summary>
        public static IEnumerable<Assembly> AssembliesFromPath(string path, Func<Assembly, bool> predicate)
        {
            var files = Directory.GetFiles(path, "*.dll").Concat(Directory.GetFiles(path, "*.exe"));
            var assemblies = new List<Assembly>();
            foreach (var file in files)
            {
                var assembly = LoadAssembly(file);
                if (assembly != null && predicate(assembly))
                {
                    assemblies.Add(assembly);
                }
            }
            return assemblies;
        }

        private static Assembly LoadAssembly(string file)
        {
            try
            {
                // Load by name first, so an assembly under the ApplicationBase goes into the load context
                // and shares its static state with the assemblies that reference it.
                return Assembly.Load(AssemblyName.GetAssemblyName(file));
            }
            catch (BadImageFormatException)
            {
                return null;
            }
            catch (Exception)
            {
                try
                {
                    return Assembly.LoadFrom(file);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
