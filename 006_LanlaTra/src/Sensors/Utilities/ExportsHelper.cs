/*
 * Resolves a function exported by a native library into a typed managed delegate: the module is
 * loaded by path, the export's address is looked up, and the address is wrapped with
 * Marshal.GetDelegateForFunctionPointer. Windows uses LoadLibrary and GetProcAddress, Linux uses
 * dlopen and dlsym, and any other OS throws ApplicationException.
 */
using System;
using System.Runtime.InteropServices;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.Utilities
{
    public class ExportsHelper : IExportsHelper
    {
        private readonly IRuntimeUtil _runtimeUtil;
        public ExportsHelper(IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
        }

        public T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate
        {
            var modulePointer = NativeMethods.LoadModule(modulePath, _runtimeUtil);
            // Both native loaders return a zero handle on failure, so one check covers either OS.
            if (modulePointer == IntPtr.Zero)
            {
                throw new ApplicationException("Could not load module from path: \"" + modulePath + "\"");
            }

            var procAddress = NativeMethods.GetExportedMethodAddress(modulePointer, methodName, _runtimeUtil);
            if (procAddress == IntPtr.Zero)
            {
                throw new ApplicationException("Could not load proc address for: \"" + methodName + "\"");
            }

            // T must be a non-generic delegate type whose signature matches the export, since
            // GetDelegateForFunctionPointer cannot check the signature against native code.
            return (T)(object)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(T));
        }

        private static class NativeMethods
        {
            public static IntPtr LoadModule(string modulePath, IRuntimeUtil runtimeUtil)
            {
                if (runtimeUtil.OsWindows)
                {
                    return Windows.LoadLibrary(modulePath);
                }

                if (runtimeUtil.OsLinux)
                {
                    return Linux.dlopen(modulePath, Linux.RTLD_NOW);
                }

                throw new ApplicationException("LoadModule is unsupported on this platform.");
            }
            public static IntPtr GetExportedMethodAddress(IntPtr modulePointer, string methodName, IRuntimeUtil runtimeUtil)
            {
                // Repeats the caller's zero-handle check and also rejects a null or empty name
                // before any native call.
                if (modulePointer == IntPtr.Zero)
                {
                    throw new ArgumentNullException("GetExportedMethodAddress called with null modulePointer for method: " + methodName);
                }

                if (String.IsNullOrEmpty(methodName))
                {
                    throw new ArgumentNullException("GetExportedMethodAddress called with empty methodName.");
                }

                if (runtimeUtil.OsWindows)
                {
                    return Windows.GetProcAddress(modulePointer, methodName);
                }

                if (runtimeUtil.OsLinux)
                {
                    return Linux.dlsym(modulePointer, methodName);
                }

                throw new ApplicationException("GetExportedMethodAddress is unsupported on this platform.");
            }

            public static class Linux
            {
                /// <summary>
                /// RTLD_NOW resolves all undefined symbols during dlopen, so a missing dependency
                /// fails the load instead of a later call.
                /// </summary>
                public const int RTLD_NOW = 2;

                /// <summary>
                /// Bound by this exact file name; a system without libdl.so.2 raises
                /// DllNotFoundException on the first call.
                /// </summary>
                private const string LikelyLibdl = "libdl.so.2";

                [DllImport(LikelyLibdl)]
                public static extern IntPtr dlopen(string filename, int flags);

                [DllImport(LikelyLibdl)]
                public static extern IntPtr dlsym(IntPtr handle, string symbol);
            }

            public static class Windows
            {
                /// <summary>
                /// CharSet.Unicode makes this call LoadLibraryW, which takes the path as UTF-16.
                /// </summary>
                [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern IntPtr LoadLibrary(string name);

                /// <summary>
                /// kernel32 exports GetProcAddress only in an ANSI form, so the name is marshaled
                /// as ANSI.
                /// </summary>
                [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
                public static extern IntPtr GetProcAddress(IntPtr hModule, string name);
            }
        }
    }
}
