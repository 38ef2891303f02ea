/*
 * Runs inside the child domain, held by the parent through a proxy. Start connects this domain's
 * EventAggregator to the parent's endpoint, picks a loader type from the domain's base folder,
 * creates it and runs its Load on a background thread. Stop waits for that thread, then disposes
 * the loaded object or, if Load produced none, the loader itself. Load failures are logged rather
 * than thrown, because they happen on the load thread, where nothing would catch them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using SimsService.Loaders;
using SimsService.Log4Net;
using SimsService.Messaging;
using SimsService.Utils;

namespace SimsService.Runner
{
    /// <summary>
    /// Lives in a runner's child domain: creates the domain's <see cref="IApplicationLoader"/>, runs its Load
    /// on a thread of its own, and disposes what it loaded.
    /// </summary>
    internal class ServiceDomainAgent : MarshalByRefObject
    {
        private IApplicationLoader _loader;
        private IDisposable _loaded;
        private Thread _loadThread;
        private string _logFolder;

        /// <summary>
        /// Returns this domain's own endpoint so the parent can send into the child; when no loader
        /// type is found it throws, and the runner then unloads the domain.
        /// </summary>
        public MessageEndpoint Start(MessageEndpoint parent, string logFolder)
        {
            _logFolder = logFolder;
            var endpoint = EventAggregator.ConnectTo(parent);

            var loaderType = FindLoaderType(AppDomain.CurrentDomain.BaseDirectory);
            if (loaderType == null)
            {
                throw new InvalidOperationException($"No {nameof(IApplicationLoader)} found in {AppDomain.CurrentDomain.BaseDirectory}");
            }

            _loader = (IApplicationLoader)Activator.CreateInstance(loaderType);
            // The thread is named after the domain, which the log layout's thread column shows,
            // and is a background thread so it does not keep the process alive.
            _loadThread = new Thread(Load) { IsBackground = true, Name = AppDomain.CurrentDomain.FriendlyName };
            _loadThread.Start();
            return endpoint;
        }

        public void Stop()
        {
            // Joining first ensures that Load has either set _loaded or failed before the code
            // chooses what to dispose.
            _loadThread?.Join();
            // When Load threw or returned null, the loader itself is disposed instead; the fields
            // are cleared before disposing, so a second Stop disposes nothing.
            var loaded = _loaded ?? _loader;
            _loaded = null;
            _loader = null;
            loaded?.Dispose();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private void Load()
        {
            try
            {
                _loaded = _loader.Load();
            }
            catch (Exception e)
            {
                Log($"{_loader.GetType().FullName}.Load failed", e);
            }
        }

        private void Log(string message, Exception exception)
        {
            if (_logFolder != null)
            {
                // A logger made per failure, named after this domain by the one-argument
                // constructor, reuses the repository already built for that file.
                new Log4NetLogger(_logFolder).Error(message, exception);
            }
            else
            {
                Trace.TraceError($"{message}: {exception}");
            }
        }

        private static Type FindLoaderType(string path)
        {
            // Loaders in assemblies marked with ServiceAttribute win; only when those hold none is
            // every assembly in the folder searched, so an unmarked loader is still found.
            var marked = AssemblyFinder.AssembliesFromPath(path, a => a.GetCustomAttributes(typeof(ServiceAttribute), false).Any());
            return LoaderTypes(marked).FirstOrDefault() ?? LoaderTypes(AssemblyFinder.AssembliesFromPath(path, a => true)).FirstOrDefault();
        }

        private static IEnumerable<Type> LoaderTypes(IEnumerable<Assembly> assemblies)
        {
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // An assembly that loads only in part still offers the types that did load;
                    // the null entries stand for those that failed.
                    types = e.Types.Where(t => t != null).ToArray();
                }

                // Keeps only concrete, non-generic classes with a public parameterless
                // constructor, because Activator.CreateInstance(Type) needs one.
                foreach (var type in types.Where(t => typeof(IApplicationLoader).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract
                                                      && !t.ContainsGenericParameters && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    yield return type;
                }
            }
        }
    }
}
