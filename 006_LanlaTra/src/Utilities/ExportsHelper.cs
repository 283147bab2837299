using DalteNo.Utilities;
using System;
using System.Runtime.InteropServices;

namespace LanlaTra.Utilities
{
    /// <summary>
    ///     Cross platform helper for referencing unmanaged code without requiring any library dependencies that don't already exist
    /// </summary>
    internal static class ExportsHelper
    {
        /// <summary>
        /// Loads the module, resolves the named export and wraps it as delegate T; any failure
        /// throws ApplicationException, which callers are left to handle.
        /// </summary>
        internal static T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate
        {
            // Step 1: Call an operating system specific method to obtain a pointer to the module/library
            IntPtr modulePointer = NativeMethods.LoadModule(modulePath);

            // If were were unable to get the handle, then throw an error to be handled by the logic one level up from here
            if (modulePointer == IntPtr.Zero)
            {
                // Windows and Linux both return zero when loading fails.
                throw new ApplicationException("Could not load module from path: \"" + modulePath + "\"");
            }

            // Step 2: Find the method pointer for our method using the module pointer we already located
            IntPtr methodPointer = NativeMethods.GetExportedMethodAddress(modulePointer, methodName);
            if (methodPointer == IntPtr.Zero)
            {
                throw new ApplicationException("Could not load proc address for: \"" + methodName + "\"");
            }

            // T must match the native function's signature and calling convention, or calls
            // through the delegate are undefined.
            return (T)(Delegate)Marshal.GetDelegateForFunctionPointer(methodPointer, typeof(T));
        }

        public static class NativeMethods
        {
            public static IntPtr LoadModule(string modulePath)
            {
                if (RuntimeUtil.IsOsWindows())
                {
                    return Windows.LoadLibrary(modulePath);
                }
                else if (RuntimeUtil.IsOsLinux())
                {
                    // RTLD_NOW resolves all symbols at load time, so unresolved dependencies fail
                    // here rather than at the first call.
                    return Linux.dlopen(modulePath, Linux.RTLD_NOW);
                }
                else
                {
                    // Only Windows and Linux are supported; any other OS throws.
                    throw new ApplicationException("LoadModule is unsupported on this platform.");
                }
            }

            public static IntPtr GetExportedMethodAddress(IntPtr modulePointer, string methodName)
            {
                if (modulePointer == IntPtr.Zero)
                {
                    throw new ArgumentNullException("GetExportedMethodAddress called with null modulePointer for method: " + methodName);
                }
                if (string.IsNullOrEmpty(methodName))
                {
                    throw new ArgumentNullException("GetExportedMethodAddress called with empty methodName.");
                }

                if (RuntimeUtil.IsOsWindows())
                {
                    return Windows.GetProcAddress(modulePointer, methodName);
                }
                else if (RuntimeUtil.IsOsLinux())
                {
                    return Linux.dlsym(modulePointer, methodName);
                }
                else
                {
                    throw new ApplicationException("GetExportedMethodAddress is unsupported on this platform.");
                }
            }

            ///<summary>
            ///     Unsafe family of operating/library APIs for the Linux OS.
            ///</summary>
            public static class Linux
            {
                /// <summary>
                /// The soname libdl.so.2 must exist on the host, or the first dlopen call throws
                /// DllNotFoundException.
                /// </summary>
                private const string LikelyLibdl = "libdl.so.2";
                public const int RTLD_NOW = 0x002;

                [DllImport(LikelyLibdl)]
                public static extern IntPtr dlopen(string filename, int flags);

                [DllImport(LikelyLibdl)]
                public static extern IntPtr dlsym(IntPtr handle, String symbol);
            }

            /// <summary>
            ///     Unsafe family of operating/library APIs for the Windows OS.
            /// </summary>
            public static class Windows
            {
                [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern IntPtr LoadLibrary(string name);

                /// <summary>
                /// GetProcAddress takes ANSI export names, so the name is marshalled as ANSI even
                /// though LoadLibrary uses Unicode.
                /// </summary>
                [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
                public static extern IntPtr GetProcAddress(IntPtr hModule, string name);
            }
        }
    }
}
