namespace LanlaTraNetFramework
{
    /// Provides functionality to register an assembly resolution event handler which is used to redirect sensor binding redirects.
    public static class ResolveHelper
    {
        private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("ResolveHelper");

        /// Lock object to ensure thread-safe initialization of the <see cref="ResolveHelper"/> class.
        private static readonly object InitLock = new();

        /// Path to the Telrario Agent installation directory.
        private static readonly string TelrarioDirectory = GetTelrarioDirectory();

        /// Value indicating whether assembly binding redirects should be resolved from the install directory.
        ///
        /// Setting this environment variable will cause .NET to look for the Telrario core
        /// install directory to find LanlaTra.AspNet.dll.
        private static readonly bool TryBindingInstallDirectory = true.ToString().Equals(System.Environment.GetEnvironmentVariable("TELRARIO_TRY_BINDING_FROM_INSTALL_DIRECTORY"), System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Indicates if the current AppDomain has had an event handler registered for resolving assemblies dynamically at load time.
        /// </summary>
        private static volatile bool _initialized = false;

        /// <summary>
        /// Registers an assembly resolution event handler, which is used to redirect sensor binding redirects to dynamically load the correct
        /// LanlaTra.AspNet.dll assembly from the Telrario agent's install directory.
        /// </summary>
        public static bool HookAssemblyResolve()
        {
            // This is double-checked locking on a volatile flag, so the handler is attached at
            // most once per AppDomain. If the folder is missing, the flag stays false, and a later
            // call tries again.
            if (!_initialized)
            {
                lock (InitLock)
                {
                    if (!_initialized)
                    {
                        try
                        {
                            if (TelrarioDirectory is not null)
                            {
                                if (System.IO.Directory.Exists(TelrarioDirectory))
                                {
                                    System.AppDomain appDomain = System.AppDomain.CurrentDomain;
                                    appDomain.AssemblyResolve += OnAssemblyResolve;
                                    _initialized = true;
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            Logger.Debug(e, "A handled exception occurred while attaching assembly resolution hooks.");
                        }
                    }
                }
            }

            return _initialized;
        }

        /// <summary>
        /// This runs from a static initializer and uses Logger, so Logger must stay declared above
        /// TelrarioDirectory. Static fields initialize in text order. A missing folder is only
        /// logged, and its path is still returned.
        /// </summary>
        private static string? GetTelrarioDirectory()
        {
            string? telrarioDirectory = null;

            try
            {
                DalteNo.Utilities.IRuntimeUtil runtimeUtils = new Common.Utilities.RuntimeUtil(new Common.Wrappers.ProcessWrap(), new Common.Wrappers.EnvironmentWrap());
                telrarioDirectory = runtimeUtils.CommonAssemblyDirectory;

                if (!System.IO.Directory.Exists(telrarioDirectory))
                {
                    throw new System.IO.DirectoryNotFoundException($"Telrario directory not found at '{telrarioDirectory}'.");
                }
            }
            catch (System.Exception e)
            {
                Logger.Debug(e, "A handled exception occurred while retrieving installation directory, sensor initialization may fail.");
            }

            return telrarioDirectory;
        }

        private static System.Reflection.Assembly? OnAssemblyResolve(System.Object sender, System.ResolveEventArgs args)
        {
            string assemblyName = args.Name;

            if (string.IsNullOrEmpty(assemblyName))
            {
                // Returning null lets the runtime try other handlers or report its normal load
                // failure.
                return null;
            }

            Logger.Trace(() => $"Attempting to load assembly '{assemblyName}' for requesting assembly '{args.RequestingAssembly?.FullName ?? "<null>"}'.");

            // Only allow loading LanlaTra.AspNet unless binding from the install directory is enabled.
            bool isTelrarioSensor = assemblyName.Split(',')[0].Trim().Equals("LanlaTra.AspNet", System.StringComparison.OrdinalIgnoreCase);
            // The install-directory setting is read once, at type initialization, and only the
            // text "true" in any case turns it on.
            if (!TryBindingInstallDirectory && !isTelrarioSensor)
            {
                Logger.Trace(() => $"Skipped assembly '{assemblyName}' as assembly name is not on the allowlist.");
                return null;
            }

            try
            {
                // Returning an assembly that is already loaded avoids loading a second copy with
                // LoadFrom, whose types would not match the first copy's. Both the full display
                // name and the simple name are compared, ignoring case, and the first match wins.
                if (TryGetLoadedTelrarioAssembly(assemblyName, out System.Reflection.Assembly? loadedAssembly))
                {
                    Logger.Trace(() => $"Assembly '{loadedAssembly.FullName}' was already loaded into the runtime (possibly from a different load context), resolving using this assembly.");
                    return loadedAssembly;
                }

                // The handler is attached only when TelrarioDirectory is non-null, so it cannot be
                // null here.
                if (TryLoadTelrarioAssembly(TelrarioDirectory!, assemblyName, out string? loadedAssemblyFilePath, out loadedAssembly))
                {
                    Logger.Trace(() => $"Assembly '{loadedAssembly.FullName}' was resolved using the file '{loadedAssemblyFilePath}'.");
                    return loadedAssembly;
                }

                Logger.Trace(() => $"No assembly named '{assemblyName}' was found by this resolver.");
            }
            catch (System.Exception e)
            {
                // Any failure is logged and yields null, so a resolve error never escapes into the
                // runtime's load path.
                Logger.Debug(e, $"An exception occurred while attempting to resolve assembly '{assemblyName}' for requesting assembly '{args.RequestingAssembly?.FullName ?? "<null>"}'.");
            }

            return null;
        }

        private static bool TryGetLoadedTelrarioAssembly(string assemblyName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out System.Reflection.Assembly? assembly)
        {
            System.Reflection.Assembly[] assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                // Check if the assembly is already loaded in a different load context by its simple name or full name.
                if (string.Equals(assemblies[i].FullName, assemblyName, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(assemblies[i].GetName().Name, assemblyName, System.StringComparison.OrdinalIgnoreCase))
                {
                    assembly = assemblies[i];
                    return true;
                }
            }

            assembly = null;
            return false;
        }

        private static bool TryLoadTelrarioAssembly(string telrarioDirectory, string assemblyName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? assemblyFilePath, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out System.Reflection.Assembly? assembly)
        {
            if (telrarioDirectory != null)
            {
                string fileName = new System.Reflection.AssemblyName(assemblyName).Name + ".dll";

                // This searches every subfolder and takes the first hit. If several folders hold
                // the same file name, which copy loads depends on the order GetFiles returns.
                string[] assemblyPaths = System.IO.Directory.GetFiles(telrarioDirectory, fileName, System.IO.SearchOption.AllDirectories);
                if (assemblyPaths.Length > 0)
                {
                    assemblyFilePath = assemblyPaths[0];
                    assembly = System.Reflection.Assembly.LoadFrom(assemblyFilePath);
                    return true;
                }
            }

            assembly = null;
            assemblyFilePath = null;
            return false;
        }
    }
}
