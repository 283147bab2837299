/*
 * Loads a native library from a path and returns one of its exported functions as a managed
 * delegate of the caller's chosen type. The nested loader picks the OS API through IRuntimeUtil:
 * LoadLibrary and GetProcAddress on Windows, dlopen and dlsym on Linux. Any other platform throws.
 * A zero handle or address at either step becomes an ApplicationException naming the module or
 * function.
 */
using System;
using System.Runtime.InteropServices;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.Utilities
{
    public class ExportsHelper : IExportsHelper
    {
        private readonly IRuntimeUtil runtimeUtil;

        public ExportsHelper(IRuntimeUtil runtimeUtil)
        {
            this.runtimeUtil = runtimeUtil;
        }

        public T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate
        {
            // Both LoadLibrary and dlopen return zero on failure, which is the only failure signal
            // checked here.
            var modulePointer = NativeModuleLoader.LoadModule(modulePath, runtimeUtil);

            if(modulePointer == IntPtr.Zero)
            {
                throw new ApplicationException($"Could not load module from path: \"{modulePath}\"");
            }

            var procedurePointer = NativeModuleLoader.GetExportedMethodAddress(modulePointer, methodName, runtimeUtil);

            if(procedurePointer == IntPtr.Zero)
            {
                throw new ApplicationException($"Could not load proc address for: \"{methodName}\"");
            }

            // T must match the native function's signature and calling convention; the marshaller
            // cannot check this, so a mismatch shows up only when the delegate is called.
            return (T)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(procedurePointer, typeof(T));
        }

        private static class NativeModuleLoader
        {
            /// <summary>
            /// Attempts to load the specified module and get it's handle back on Linux/Windows.
            /// </summary>
            /// <param name="path">Fully qualified path to the module.</param>
            /// <returns>Module pointer or IntPtr.Zero if unable to load.</returns>
            public static IntPtr LoadModule(string path, IRuntimeUtil runtimeUtil)
            {
                // Windows is tested before Linux, so the first true flag decides the API.
                if (runtimeUtil.OsWindows)
                {
                    return NativeWindows.LoadLibrary(path);
                }
                else if (runtimeUtil.OsLinux)
                {
                    // RTLD_NOW resolves all undefined symbols at load time, so a missing
                    // dependency makes dlopen return zero here rather than failing at a later
                    // call.
                    return NativeLinux.dlopen(path, NativeLinux.RTLD_NOW);
                }

                throw new ApplicationException("LoadModule is unsupported on this platform.");
            }

            /// <summary>
            /// Attempts to get an exported method given it's name.
            /// </summary>
            /// <param name="modulePointer">A pointer to the module that was loaded.</param>
            /// <param name="methodName">Name of a method to find an address for.</param>
            public static IntPtr GetExportedMethodAddress(IntPtr modulePointer, string methodName, IRuntimeUtil runtimeUtil)
            {
                // A zero handle is rejected before any native lookup is attempted.
                if(modulePointer == IntPtr.Zero)
                {
                    throw new ArgumentNullException($"GetExportedMethodAddress called with null modulePointer for method: {methodName}");
                }

                if(string.IsNullOrEmpty(methodName))
                {
                    throw new ArgumentNullException("GetExportedMethodAddress called with empty methodName.");
                }

                if (runtimeUtil.OsWindows)
                {
                    return NativeWindows.GetProcAddress(modulePointer, methodName);
                }
                else if (runtimeUtil.OsLinux)
                {
                    return NativeLinux.dlsym(modulePointer, methodName);
                }

                throw new ApplicationException("GetExportedMethodAddress is unsupported on this platform.");
            }

            public static class NativeWindows
            {
                /// <summary>
                /// With CharSet.Unicode and the plain entry name, the marshaller binds to the
                /// wide-character LoadLibraryW and passes the path as UTF-16.
                /// </summary>
                [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibrary")]
                public static extern IntPtr LoadLibrary([In][MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

                /// <summary>
                /// GetProcAddress exists only in an ANSI form, so the export name is marshalled as
                /// a narrow string.
                /// </summary>
                [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
                public static extern IntPtr GetProcAddress(IntPtr hModule, string methodName);
            }

            public static class NativeLinux
            {
                private const string libdlPath = "libdl.so.2";
                /// <summary>
                /// Matches the RTLD_NOW flag value in Linux dlfcn.h.
                /// </summary>
                public const int RTLD_NOW = 2;

                [DllImport(libdlPath, EntryPoint = "dlopen")]
                public static extern IntPtr dlopen(string fileName, int flags);

                [DllImport(libdlPath, EntryPoint = "dlsym")]
                public static extern IntPtr dlsym(IntPtr handle, string symbol);
            }
        }
        
    }
}
