namespace Telrario.AgentLib
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Helps prepare and emit from AgentLib native exports into managed interfaces using function pointers.
    /// </summary>
    public partial class AgentLibExportsHelper
    {
        /// <summary>
        /// The module is loaded once per helper and never unloaded here, so delegates taken from it
        /// stay valid for the life of the process.
        /// </summary>
        private readonly IntPtr _agentLibModuleHandle;

        /// <summary>
        /// The constructor for AgentLibExportsHelper prepares the module for method extraction using platform constructors.
        /// There is no bad weather path in the current implementation, AgentLibException is thrown when an error occurs.
        /// </summary>
        /// <param name="modulePath">The path to the AgentLib native library for the current platform.</param>
        /// <exception cref="AgentLibException">if the native module could not be loaded</exception>
        /// <exception cref="System.IO.FileNotFoundException">if the native module path is invalid</exception>
        public AgentLibExportsHelper(string modulePath)
        {
            // Checked before loading so that a wrong path is reported as FileNotFoundException,
            // kept apart from load failures in the native library.
            if (!File.Exists(modulePath))
            {
                string weirdCLRModuleIssueMessage = GetTelrarioEnvironmentVariables();
                var telrarioRelevantEnvironmentVariables =
                    string.IsNullOrEmpty(weirdCLRModuleIssueMessage)
                        ? ""
                        : $" ({weirdCLRModuleIssueMessage})";

                throw new FileNotFoundException(
                    $"AgentLib module does not exist. {telrarioRelevantEnvironmentVariables}", modulePath);
            }

            // The module is opened once here, and every later lookup reuses this handle.
            var module = NativeMethods.LoadModule(modulePath);

            // Both loaders return zero on failure; the OS error must be read straight away, before
            // another native call overwrites it.
            if (module == IntPtr.Zero)
            {
                var error = NativeMethods.GetLastModuleErrorMessage();
                throw new AgentLibException("Could not load AgentLib module from path: '" + modulePath + "'. " + error);
            }

            _agentLibModuleHandle = module;
        }

        /// <summary>
        /// GetExportedMethodPointer attempts to find an exported native C method of the current AgentLibExportsHelpers
        /// AgentLib module, marshals it as a function pointer and creates an object instance of the passed generic Delegate type
        /// which can then be invoked. This method can fail; exceptions must be handled in the caller.
        /// </summary>
        /// <param name="methodName">the name of the exported method to retrieve a function pointer for</param>
        /// <typeparam name="T">the System.Delegate type to which the GetDelegateForFunctionPointer will be cast</typeparam>
        /// <returns>a Delegate type the is an instance of the passed generic Delegate type T</returns>
        public T GetExportedMethodPointer<T>(string methodName)
            where T : Delegate
        {
            // Throws when the handle is zero or the name is empty; a zero result below means the
            // symbol was not found.
            var procAddress = NativeMethods.GetExportedMethodAddress(_agentLibModuleHandle, methodName);

            if (procAddress == IntPtr.Zero)
            {
                var error = NativeMethods.GetLastModuleErrorMessage();
                throw new AgentLibException($"AgentLibExportsHelper could not load proc address for: '{methodName}()' - {error}");
            }

            // T must match the native signature and calling convention; a mismatch is not detected
            // here and fails only when the delegate is called.
            var method = Marshal.GetDelegateForFunctionPointer(procAddress, typeof(T));
            return (T)method;
        }

        /// <summary>
        /// Returns null when none of the variables are set, so callers add no suffix to their
        /// message.
        /// </summary>
        private static string GetTelrarioEnvironmentVariables()
        {
            var builder = new StringBuilder();

            string[] names = new string[]
            {
                "TELRARIO_INSTALL_DIRECTORY",
                "TELRARIO_CORECLR_INSTALL_DIRECTORY"
            };

            // The first install variable found wins; because of the break, the CoreCLR directory
            // is reported only when the main install directory is unset.
            for (var nameIndex = 0; nameIndex < names.Length; nameIndex++)
            {
                var name = names[nameIndex];
                var value = Environment.GetEnvironmentVariable(name);
                if (value != null)
                {
                    // For example, with the main install directory set to C:\a the text is
                    // {TELRARIO_INSTALL_DIRECTORY=C:\a}.
                    builder.Append("{" + name + "=" + value + "}");
                    break;
                }
            }

            var telrarioSource = Environment.GetEnvironmentVariable("TELRARIO_SOURCE");
            if (telrarioSource != null)
            {
                // A comma separates this entry only when an install directory entry came before
                // it.
                builder.Append(
                    (builder.Length > 0 ? "," : "") +
                    "{TELRARIO_SOURCE=" + telrarioSource + "}"
                );
            }

            // An empty builder means no variable was set, and null is returned instead of an empty
            // string.
            if (builder.Length == 0)
            {
                return null;
            }
            return builder.ToString();
        }
    }
}
