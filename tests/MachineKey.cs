using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace System.Runtime.CompilerServices
{
    // Not in .NET Framework 4.8; the compiler needs only its name.
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace SimsServicesManager.Tests
{
    internal static class MachineKey
    {
        /// <summary>
        /// Mono makes its machine key (DataProtectionScope.LocalMachine) on first use, and threads that first use it at once each make
        /// and keep a key of their own: on a machine where nothing has used it yet, tests running in parallel could not decrypt what
        /// another had encrypted. The key is made once, before any test runs.
        /// </summary>
        [ModuleInitializer]
        internal static void Make()
        {
            // What is protected does not matter and the result is dropped. The call exists only so
            // that the machine key is made here, once, before any test thread first uses it.
            ProtectedData.Protect(new byte[1], null, DataProtectionScope.LocalMachine);
        }
    }
}
