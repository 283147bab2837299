namespace Telrario.AgentLib
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Privately helps the AgentLibExportsHelper select a method from the native AgentLib.
    /// </summary>
    public partial class AgentLibExportsHelper
    {
        /// <summary>
        /// Wraps the OS loader calls so callers do not need to branch on the platform themselves.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Inspects the platform and loads the native AgentLib module from the specified modulePath.
            /// </summary>
            /// <param name="modulePath">the path to the native AgentLib module</param>
            /// <returns>a System.IntPtr representing the native module pointer</returns>
            /// <exception cref="AgentLibException">if the current platform is unsupported</exception>
            public static System.IntPtr LoadModule(string modulePath)
            {
                // Windows is checked first, and every platform other than Windows or Linux ends in
                // the exception below.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return Windows.LoadLibrary(modulePath);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // RTLD_NOW resolves all symbols while loading, so a missing dependency shows
                    // up here instead of on the first call.
                    return Linux.dlopen(modulePath, Linux.RtldNow);
                }

                throw new AgentLibException(
                    $"AgentLib is unsupported on this platform - {RuntimeInformation.OSDescription}");
            }

            /// <summary>
            /// Inspects the platform and selects the system method GetProcAddress (Windows) or dlsym (Linux) to retrieve
            /// the address of the specified method from the module.
            /// </summary>
            /// <param name="modulePointer">the pointer to the native AgentLib module as returned from LoadModule</param>
            /// <param name="methodName">the name of the method to retrieve from the native AgentLib module</param>
            /// <exception cref="AgentLibException">if the current platform is unsupported, the modulePointer is
            /// uninitialized or methodName is null or empty</exception>
            public static System.IntPtr GetExportedMethodAddress(System.IntPtr modulePointer, string methodName)
            {
                // Checked before any native call, because asking the loader for a symbol with a
                // zero handle gives no useful error.
                if (modulePointer == IntPtr.Zero)
                {
                    throw new AgentLibException(
                        $@"GetExportedMethodAddress called with uninitialized modulePointer for method: {methodName}");
                }

                // A null or empty name is rejected here so the loader is never asked for a blank
                // symbol.
                if (string.IsNullOrEmpty(methodName))
                {
                    throw new AgentLibException($@"GetExportedMethodAddress called with empty methodName.");
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return Windows.GetProcAddress(modulePointer, methodName);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    return Linux.dlsym(modulePointer, methodName);
                }

                throw new AgentLibException(
                    $"AgentLib is unsupported on this platform - {RuntimeInformation.OSDescription}");
            }

            /// <summary>
            /// Inspects the platform and calls either GetLastWin32Error or dlerror depending on if the current platform
            /// is Windows or Linux. If on Linux and the dlerror method returns something non-null (indicating an error
            /// condition) it is marshalled as a string.
            /// </summary>
            /// <returns>a neutral description of the last module error.</returns>
            public static string GetLastModuleErrorMessage()
            {
                // The install and source variables are added to every load error so a wrong
                // install location can be spotted from the message.
                string weirdCLRModuleIssueMessage = GetTelrarioEnvironmentVariables();
                var telrarioRelevantEnvironmentVariables =
                    string.IsNullOrEmpty(weirdCLRModuleIssueMessage)
                        ? ""
                        : $" ({weirdCLRModuleIssueMessage})";

                // There is no separate Linux check here, so every platform other than Windows
                // reads dlerror.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Meaningful only because the Windows imports set SetLastError; this must be
                    // read before another native call replaces the value.
                    var error = Marshal.GetLastWin32Error();

                    // The code is shown as eight hex digits followed by its decimal value, for
                    // example 0x0000007E (126).
                    return $@"Error: 0x{error:X8} ({error}).{telrarioRelevantEnvironmentVariables}";
                }
                else
                {
                    // dlerror clears its message once read, so a second call after the same
                    // failure returns zero and the message is empty.
                    var errPtr = Linux.dlerror();
                    var messageFromError =
                        errPtr == IntPtr.Zero ? "" : " Error: " + Marshal.PtrToStringAuto(errPtr) + ".";
                    return $"Error: '{messageFromError}' {telrarioRelevantEnvironmentVariables}";
                }
            }

            private static class Linux
            {
                /// <summary>
                /// The versioned libdl name is used here; systems that do not provide that file
                /// raise DllNotFoundException on the first call.
                /// </summary>
                private const string LikelyLibdl = "libdl.so.2";

                /// <summary>
                /// Value of the dlopen flag that binds all symbols at load time.
                /// </summary>
                public const int RtldNow = 0x00002;

                /// <summary>
                /// a marshalled binding of the LibDL dlopen call
                /// </summary>
                /// <exception cref="DllNotFoundException">if loading the libdl.so.2 fails</exception>
                [DllImport(LikelyLibdl, EntryPoint = "dlopen")]
                public static extern System.IntPtr dlopen(string filename, int flags);

                /// <summary>
                /// a marshalled binding of the LibDL dlsym
                /// </summary>
                /// <exception cref="DllNotFoundException">if loading the libdl.so.2 fails</exception>
                [DllImport(LikelyLibdl, EntryPoint = "dlsym")]
                public static extern System.IntPtr dlsym(System.IntPtr handle, string symbol);

                /// <summary>
                /// a marshalled binding of the LibDL dlerror
                /// </summary>
                /// <exception cref="DllNotFoundException">if loading the libdl.so.2 fails</exception>
                [DllImport(LikelyLibdl, EntryPoint = "dlerror", CharSet = CharSet.Auto)]
                public static extern System.IntPtr dlerror();
            }

            /// <summary>
            /// Both imports set SetLastError, which is what makes GetLastWin32Error valid in
            /// GetLastModuleErrorMessage.
            /// </summary>
            private static class Windows
            {
                /// <summary>
                /// a marshalled binding of the Kernel32.dll LoadLibrary
                /// </summary>
                [DllImport("kernel32.dll", EntryPoint = "LoadLibrary",
                    CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern IntPtr LoadLibrary(string name);

                /// <summary>
                /// a marshalled binding of the Kernel32.dll GetProcAddress
                /// </summary>
                [DllImport("kernel32.dll", EntryPoint = "GetProcAddress",
                    CharSet = CharSet.Ansi, SetLastError = true)]
                public static extern IntPtr GetProcAddress(IntPtr hModule, string name);
            }
        }
    }
}
