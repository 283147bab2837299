/*
 * Turns a function exported by a native library into a callable managed delegate. It loads the
 * library with LoadLibrary on Windows or dlopen on Linux, finds the symbol with GetProcAddress or
 * dlsym, and wraps the address with Marshal.GetDelegateForFunctionPointer. On any other platform
 * an ApplicationException is thrown, and a zero module handle or function address also ends in an
 * ApplicationException naming the module or method.
 */
using System;
using System.Runtime.InteropServices;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.Utilities {
    public class ExportsHelper : IExportsHelper {
        private readonly IRuntimeUtil _runtimeUtil;

        public ExportsHelper(IRuntimeUtil runtimeUtil) {
            _runtimeUtil = runtimeUtil;
        }

        /// <summary>
        /// Get the method pointer of the specified method on the specified module.
        /// You probably can only use this on native exports.
        /// </summary>
        public T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate {
            // The module is loaded again on each call; no handle is cached.
            var methodModuleHandle = NativeMethods.LoadModule(modulePath, _runtimeUtil);
            if (methodModuleHandle == IntPtr.Zero)
                throw new ApplicationException("Could not load module from path: \"" + modulePath + "\"");

            var methodPointer = NativeMethods.GetExportedMethodAddress(methodModuleHandle, methodName, _runtimeUtil);
            if (methodPointer == IntPtr.Zero)
                throw new ApplicationException("Could not load proc address for: \"" + methodName + "\"");

            // T must match the native function's signature and calling convention, which is not
            // checked here.
            return Marshal.GetDelegateForFunctionPointer<T>(methodPointer);
        }

        private static class NativeMethods {
            public static IntPtr LoadModule(string modulePath, IRuntimeUtil runtimeUtil) {
                // Windows is checked before Linux; if neither flag is set the call throws.
                if (runtimeUtil.OsWindows)
                    return Windows.LoadLibrary(modulePath);

                if (runtimeUtil.OsLinux)
                    return Linux.dlopen(modulePath, Linux.RtldNow);

                throw new ApplicationException("LoadModule is unsupported on this platform.");
            }

            public static IntPtr GetExportedMethodAddress(IntPtr modulePointer, string methodName, IRuntimeUtil runtimeUtil) {
                if (modulePointer == IntPtr.Zero)
                    throw new ArgumentNullException("GetExportedMethodAddress called with null modulePointer for method: " + methodName);

                if (String.IsNullOrEmpty(methodName))
                    throw new ArgumentNullException("GetExportedMethodAddress called with empty methodName.");

                if (runtimeUtil.OsWindows)
                    return Windows.GetProcAddress(modulePointer, methodName);

                if (runtimeUtil.OsLinux)
                    return Linux.dlsym(modulePointer, methodName);

                throw new ApplicationException("GetExportedMethodAddress is unsupported on this platform.");
            }

            public static class Linux {
                /// <summary>
                /// dlopen and dlsym are bound from this library file; if it cannot be found, the
                /// first call fails with DllNotFoundException.
                /// </summary>
                private const string LikelyLibdl = "libdl.so.2";

                /// <summary>
                /// RTLD_NOW asks the loader to resolve all of the library's undefined symbols when
                /// it is opened rather than on first use.
                /// </summary>
                public const int RtldNow = 0x2;

                [DllImport(LikelyLibdl, EntryPoint = "dlopen")]
                public static extern IntPtr dlopen(String filename, int flags);

                [DllImport(LikelyLibdl, EntryPoint = "dlsym")]
                public static extern IntPtr dlsym(IntPtr handle, String symbol);
            }

            public static class Windows {
                /// <summary>
                /// Unicode binds to LoadLibraryW, while GetProcAddress below uses Ansi because
                /// export names are looked up as narrow strings.
                /// </summary>
                [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
                public static extern IntPtr LoadLibrary(string name);

                [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
                public static extern IntPtr GetProcAddress(IntPtr hModule, string name);
            }
        }
    }
}
