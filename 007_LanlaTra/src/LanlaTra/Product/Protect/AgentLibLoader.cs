/*
 * Loads a native agent library into the process at most once per loader instance, and reports on
 * every call whether the load succeeded. On Linux it returns false at once without trying.
 * Elsewhere the first caller takes a lock, rechecks, and tries the load. The outcome is cached
 * whether it succeeded or failed, so a failed load is never retried. The library path is the
 * runtimes folder for the process architecture, next to the executing assembly, and it is loaded
 * through kernel32 LoadLibrary. Errors are logged, not thrown.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Product.Protect
{
    public class AgentLibLoader : IAgentLibLoader
    {

        private static readonly ILogger Logger = NLogManager.CreateLogger("AgentLibLoader");

        private readonly IRuntimeUtil _runtimeUtil;
        private readonly object _lock = new object();
        /// <summary>
        /// Holds the cached outcome, which is read only once _initialized is set.
        /// </summary>
        private bool _success;
        private bool _initialized;

        public AgentLibLoader(IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
        }

        public bool LoadLibrary()
        {
            // This check comes before the cache, so on Linux nothing is cached or logged.
            if (_runtimeUtil.OsLinux)
            {
                return false;
            }

            if (_initialized)
            {
                return _success;
            }

            lock (_lock)
            {
                // need to lock in case of multiple threads running load assemblies
                if (_initialized)
                {
                    return _success;
                }

                try
                {
                    // If an exception is thrown, _success stays false.
                    _success = LoadAgentLibrary();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error while loading agent library.");
                }
                // set to initialized, just to prevent us from trying it again and again
                _initialized = true;
            }
            // When an exception occurred in the block, this returns the false left in _success.
            return _success;
        }

        private bool LoadAgentLibrary()
        {
            var path = DetermineLibPath();
            Logger.Debug($"Agent Library is enabled. Loading library from path: {path}");
            // File.Exists also returns false when the path cannot be accessed, and that counts as
            // not found.
            if (false == File.Exists(path))
            {
                Logger.Error("Agent Library not found at path: " + path);
                return false;
            }
            if (NativeMethods.LoadLibrary(path) == IntPtr.Zero)
            {
                // SetLastError = true on the import makes this value come from the LoadLibrary
                // call. It must be read right after that call.
                var errorCode = Marshal.GetLastWin32Error();
                var exception = new Win32Exception(errorCode, "Failed to load agent library.");
                Logger.Error(exception);
                return false;
            }
            Logger.Debug("Successfully loaded agent library.");
            return true;
        }

        private string DetermineLibPath()
        {
            var assemblyFullDir = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory;
            // Only "x64" selects the win-x64 folder; every other architecture string uses the
            // win-x86 folder.
            if (_runtimeUtil.ProcessArchitectureString == "x64")
            {
                return Path.Combine(assemblyFullDir.FullName, "runtimes\\win-x64\\native\\telrario_c.dll");
            }
            return Path.Combine(assemblyFullDir.FullName, "runtimes\\win-x86\\native\\telrario_c.dll");
        }

        public class NativeMethods
        {
            /// <summary>
            /// CharSet.Unicode binds this declaration to the wide-character LoadLibraryW export,
            /// which takes the path as UTF-16.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibrary(string name);
        }
    }
}
