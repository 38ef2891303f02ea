/*
 * Holds a file path and an optional subject GUID in the field order of the native
 * WINTRUST_FILE_INFO structure, for passing to native code. The constructor copies the GUID into
 * unmanaged memory and Dispose frees it, so each constructed instance must be disposed.
 */
namespace SimsServiceHost.InternalServices.Implementaton.DigitalSignatureHelpers
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here. These are native member names.")]
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        public uint cbStruct;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;

        public IntPtr hFile;

        public IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // The size field holds the marshalled size of this struct itself.
            this.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            this.pcwszFilePath = fileName;

            // Guid.Empty means no known subject, so no unmanaged memory is allocated and the
            // pointer stays zero.
            if (subject != Guid.Empty)
            {
                this.pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, this.pgKnownSubject, true);
            }
            else
            {
                this.pgKnownSubject = IntPtr.Zero;
            }

            this.hFile = IntPtr.Zero;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // A zero pointer means nothing was allocated, so only a GUID copied by the constructor
            // is destroyed and freed.
            if (this.pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(this.pgKnownSubject);
            }
        }
    }
}
