/*
 * Wraps the strong-name signature check exported by mscoree.dll.
 */
using System;
using System.Runtime.InteropServices;
namespace SimsServiceHost.Utils
{
    public class SnkHelper
    {
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        private static extern bool StrongNameSignatureVerificationEx(
            string wszFilePath,
            byte fForceVerification,
            ref byte pfWasVerified);

        public bool CheckSignature(string assemblyName, bool forceVerification, ref byte wasVerified)
        {
            // The bool is passed as byte 1 or 0. The native result reports whether verification
            // succeeded, and the call fills in wasVerified.
            return StrongNameSignatureVerificationEx(assemblyName, Convert.ToByte(forceVerification), ref wasVerified);
        }

    }
}
