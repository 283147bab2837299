/*
 * Finds a named export in a native library and wraps it as a managed delegate. The IRuntimeUtil
 * flags pick LoadLibrary and GetProcAddress on Windows, or dlopen and dlsym on Linux.
 * GetExportedMethodPointer first loads the module, then looks up the symbol in the returned
 * handle. It throws ApplicationException when either step yields a zero pointer. On any other
 * platform the NativeMethods helpers throw before a load is tried.
 */
using System;
using System.Runtime.InteropServices;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Profiler
{
    public class ExportsHelper : IExportsHelper
    {
        private readonly IRuntimeUtil _runtimeUtil;

        public ExportsHelper(IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
        }

        /// <summary>
        /// Gets the pointer from the exported OS method specified, then
        /// marshals it to the specified delegate type.
        /// </summary>
        /// <typeparam name="T">The type of delegate to return.</typeparam>
        /// <param name="modulePath">The path of the library to get the exported method from.</param>
        /// <param name="methodName">The name of the exported method.</param>
        public T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate
        {
            // On a platform other than Windows or Linux, LoadModule throws by itself, so this zero
            // check only covers a library that failed to load.
            var modulePointer = NativeMethods.LoadModule(modulePath, _runtimeUtil);
            if (modulePointer == IntPtr.Zero)
            {
                throw new ApplicationException($"Could not load module from path: \"{modulePath}\"");
            }

            var methodModulePointer = NativeMethods.GetExportedMethodAddress(modulePointer, methodName, _runtimeUtil);
            if (methodModulePointer == IntPtr.Zero)
            {
                throw new ApplicationException(
                    $"Could not load proc address for: \"{methodName}\" from path: \"{modulePath}\"");
            }

            // The delegate type must match the native signature and calling convention. Nothing
            // here checks that, so a mismatch only shows up when the delegate is called.
            return (T)Marshal.GetDelegateForFunctionPointer(methodModulePointer, typeof(T));
        }

        private static class NativeMethods
        {
            public static IntPtr LoadModule(string modulePath, IRuntimeUtil runtimeUtil)
            {
                // Windows is tested before Linux, so the first flag that is set picks the loader.
                if (runtimeUtil.OsWindows)
                {
                    return Windows.LoadLibrary(modulePath);
                }

                if (runtimeUtil.OsLinux)
                {
                    return Linux.dlopen(modulePath, Linux.RtldNow);
                }

                throw new ApplicationException("LoadModule is unsupported on this platform.");
            }

            public static IntPtr GetExportedMethodAddress(IntPtr modulePointer, string methodName, IRuntimeUtil runtimeUtil)
            {
                // Both guards pass their text to ArgumentNullException's single-string
                // constructor, which treats it as the parameter name.
                if (modulePointer == IntPtr.Zero)
                {
                    throw new ArgumentNullException($"GetExportedMethodAddress called with null modulePointer for method: {methodName}");
                }

                if (string.IsNullOrEmpty(methodName))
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

            /// <summary>
            /// RtldNow makes dlopen resolve every undefined symbol before it returns. A library
            /// with a missing dependency therefore fails to load here instead of at a later call.
            /// </summary>
            public static class Linux
            {
                private const string LikelyLibdl = "libdl.so.2";

                // available on glibc systems in .NET Core 2.2+
                // source: https://www.gnu.org/software/libc/manual/html_node/Dynamic-Linker-Introspection.html
                [DllImport(LikelyLibdl)]
                public static extern IntPtr dlopen(string filename, int flags);

                [DllImport(LikelyLibdl)]
                public static extern IntPtr dlsym(IntPtr handle, string symbol);

                // https://manpages.debian.org/buster/manpages-dev/dlsym.3.en.html#RTLD_LAZY
                public const int RtldNow = 2;
            }

            public static class Windows
            {
                [DllImport("kernel32.dll", CharSet  = CharSet.Unicode, SetLastError = true)]
                public static extern IntPtr LoadLibrary(string name);

                /// <summary>
                /// GetProcAddress exists only in an ANSI form, which is why this import uses
                /// CharSet.Ansi. LoadLibrary uses Unicode and so binds LoadLibraryW.
                /// </summary>
                [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
                public static extern IntPtr GetProcAddress(IntPtr hModule, string name);
            }
        }
    }
}
