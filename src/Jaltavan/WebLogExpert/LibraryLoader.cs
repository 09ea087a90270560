/*
 * Wraps a native library handle so that releasing the handle frees the module through FreeLibrary,
 * and looks up exported functions by name for callers that bind them as delegates.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace Jaltavan.WebLogExpert
{ 
#pragma warning disable 693
    public sealed class SafeLibraryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeLibraryHandle LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, String functionName);

        public IntPtr GetProcAddress(string functionName)
        {
            return GetProcAddress(handle, functionName);
        }

        /// <summary>
        /// The private parameterless constructor lets the interop marshaller create the instance
        /// LoadLibrary returns; true marks the handle as owned, so ReleaseHandle runs.
        /// </summary>
        private SafeLibraryHandle()
            : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            return FreeLibrary(handle);
        }
    }
#pragma warning restore 693
}
