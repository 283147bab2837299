/*
 * Lets the current AppDomain load assemblies from an install directory when normal binding fails.
 * The static constructor reads the directory and an environment switch once. HookAssemblyResolve
 * attaches OnAssemblyResolve at most once, and only if that directory exists. On each failed bind
 * the handler checks the name against the allowlist, then reuses an assembly already loaded under
 * that name, or else loads the first matching .dll found under the directory. It returns null on
 * any miss or error.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;

using DalteNo.Utilities;
using DalteNo.Wrappers;

using NLog;

namespace LanlaTraNetFramework
{
    public static class ResolveHelper
    {
        private static readonly ILogger Logger;

        private static readonly object InitLock;

        private static readonly string TelrarioDirectory;

        private static readonly bool TryBindingInstallDirectory;

        /// <summary>
        /// The flag is volatile so the unlocked read in HookAssemblyResolve sees a true that
        /// another thread wrote under the lock.
        /// </summary>
        private static volatile bool _initialized;

        static ResolveHelper()
        {
            Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(ResolveHelper));
            InitLock = new object();
            // Only the text "true", in any case, widens resolution to every name; any other value
            // or an unset variable limits it to "LanlaTra.AspNet".
            var configured = bool.TrueString.Equals(Environment.GetEnvironmentVariable("TELRARIO_TRY_BINDING_FROM_INSTALL_DIRECTORY"), StringComparison.OrdinalIgnoreCase);
            TryBindingInstallDirectory = configured;
            // The path is resolved only here; later calls to HookAssemblyResolve only recheck
            // whether it exists.
            TelrarioDirectory = GetTelrarioDirectory();
        }

        public static bool HookAssemblyResolve()
        {
            // Double-checked locking: the unlocked test keeps repeated calls cheap, and the second
            // test under the lock stops two threads from attaching the handler twice.
            if (_initialized)
            {
                return true;
            }

            lock (InitLock)
            {
                if (_initialized)
                {
                    return true;
                }

                try
                {
                    // When the directory is null or missing, nothing is attached and false is
                    // returned; the flag stays false, so a later call tries again.
                    if (TelrarioDirectory != null)
                    {
                        if (Directory.Exists(TelrarioDirectory))
                        {
                            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                            _initialized = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "A handled exception occurred while attaching assembly resolution hooks.");
                }
            }

            return _initialized;
        }

        private static string GetTelrarioDirectory()
        {
            string telrarioDirectory = null;
            try
            {
                var envWrap = new EnvironmentWrap();
                var processWrap = new ProcessWrap();
                var runtimeUtil = new RuntimeUtil(processWrap, envWrap);
                telrarioDirectory = runtimeUtil.CommonAssemblyDirectory;
                // A missing directory throws here only to reach the Debug log; the path is still
                // returned, not null, and HookAssemblyResolve checks its existence again.
                if (!Directory.Exists(telrarioDirectory))
                {
                    throw new DirectoryNotFoundException($"Telrario directory not found at '{telrarioDirectory}'.");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "A handled exception occurred while retrieving installation directory, sensor initialization may fail.");
            }

            return telrarioDirectory;
        }

        private static Assembly OnAssemblyResolve(object? sender, ResolveEventArgs args)
        {
            var assemblyName = args.Name;
            if (string.IsNullOrEmpty(assemblyName))
            {
                return null;
            }

            Logger.Trace(() => $"Attempting to load assembly '{assemblyName}' for requesting assembly '{args.RequestingAssembly?.FullName ?? "<null>"}'.");

            // Only the simple name part of the requested name is compared, so a display name with
            // version or culture still matches the allowlist.
            var isTelrarioAssembly = assemblyName.Split(',')[0].Trim().Equals("LanlaTra.AspNet", StringComparison.OrdinalIgnoreCase);
            if (!TryBindingInstallDirectory && !isTelrarioAssembly)
            {
                Logger.Trace(() => $"Skipped assembly '{assemblyName}' as assembly name is not on the allowlist.");
                return null;
            }

            try
            {
                // An assembly that is already loaded is preferred, so the file is not loaded a
                // second time.
                if (TryGetLoadedTelrarioAssembly(assemblyName, out var loadedAssembly))
                {
                    Logger.Trace(() => $"Assembly '{loadedAssembly.FullName}' was already loaded into the runtime (possibly from a different load context), resolving using this assembly.");

                    return loadedAssembly;
                }

                if (TryLoadTelrarioAssembly(TelrarioDirectory, assemblyName, out var loadedAssemblyFilePath, out loadedAssembly))
                {
                    Logger.Trace(() => $"Assembly '{loadedAssembly.FullName}' was resolved using the file '{loadedAssemblyFilePath}'.");

                    return loadedAssembly;
                }

                Logger.Trace(() => $"No assembly named '{assemblyName}' was found by this resolver.");
            }
            catch (Exception ex)
            {
                // Any exception, including one from parsing the name or searching the directory,
                // is logged and turns into a null result.
                Logger.Debug(ex, $"An exception occurred while attempting to resolve assembly '{assemblyName}' for requesting assembly '{args.RequestingAssembly?.FullName ?? "<null>"}'.");
            }

            return null;
        }

        private static bool TryGetLoadedTelrarioAssembly(string assemblyName, [NotNullWhen(true)] out Assembly? assembly)
        {
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var i = 0; i < loadedAssemblies.Length; i++)
            {
                // The requested text is compared both with each full name and with each simple
                // name. For example, a request for "LanlaTra.AspNet" matches a loaded assembly of
                // that name at any version, while a request that carries a version matches only an
                // identical full name. The first match in load order wins.
                if (!string.Equals(loadedAssemblies[i].FullName, assemblyName, StringComparison.OrdinalIgnoreCase) && !string.Equals(loadedAssemblies[i].GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                assembly = loadedAssemblies[i];
                return true;
            }

            assembly = null;
            return false;
        }

        private static bool TryLoadTelrarioAssembly(string telrarioDirectory, string assemblyName, [NotNullWhen(true)] out string? assemblyFilePath, [NotNullWhen(true)] out Assembly? assembly)
        {
            if (telrarioDirectory != null)
            {
                var assemblySimpleName = new AssemblyName(assemblyName).Name;
                var assemblyFilePattern = $"{assemblySimpleName}.dll";
                // All subdirectories are searched and the first returned path is loaded, so which
                // copy wins depends on the order Directory.GetFiles returns.
                var assemblyFilePaths = Directory.GetFiles(telrarioDirectory, assemblyFilePattern, SearchOption.AllDirectories);
                if (assemblyFilePaths.Length != 0)
                {
                    assemblyFilePath = assemblyFilePaths[0];
                    // The file is loaded by path only; its version is not compared with the
                    // requested one.
                    assembly = Assembly.LoadFrom(assemblyFilePath);
                    return true;
                }
            }

            assembly = null;
            assemblyFilePath = null;
            return false;
        }
    }
}
