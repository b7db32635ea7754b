using System;
using System.Runtime.InteropServices;

namespace lantavex
{
    /// <summary>
    /// Thin P/Invoke wrappers over kernel32 for loading a native DLL at run time and resolving its
    /// exports. They work only on Windows, and a handle from LoadLibrary should be released with
    /// FreeLibrary.
    /// </summary>
    public static class NativeLibrary
    {
        #region ::Kernel32:

        /// <summary>
        /// Load a native library into the process.
        /// </summary>
        /// <param name="dllToLoad">Name of the dll to load.</param>
        /// <returns>A handle to the loaded dll or IntPtr.Zero if the native library was not loaded.</returns>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Get the address of an exported function in the native library.
        /// </summary>
        /// <param name="hModule">The handle of the loaded native library.</param>
        /// <param name="procedureName">The name of the exported function to load.</param>
        /// <returns>A pointer to the exported function or IntPtr.Zero if the function was not found.</returns>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// Free an unneeded library.
        /// </summary>
        /// <param name="hModule">The 'handle' of the library.</param>
        /// <returns>True if successful. False otherwise.</returns>
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hModule);

        #endregion
    }
}
