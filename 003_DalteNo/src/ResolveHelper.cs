using Telrario;
using DalteNo.Utilities;
using System;
using System.IO;
using System.Reflection;

namespace DalteNo
{
    /// <summary>
    /// Resolves Telrario assemblies from the install folder when the host's default probing fails,
    /// registering the handler at most once per AppDomain.
    /// </summary>
    public static class ResolveHelper
    {
        private const string TELRARIO_ASSEMBLY_NAME = "Telrario.";

        private static readonly object _initLock = new object();
        private static volatile bool _initialized = false;
        /// <summary>
        /// Computed once at type initialization; null when the directory is missing or lookup
        /// throws, which makes hooking return false.
        /// </summary>
        private static string _telrarioDirectory = GetTelrarioDirectory();

        /// <summary>
        /// Returns true once the handler is registered; a false result can be retried, since
        /// nothing is registered until the directory exists.
        /// </summary>
        public static bool HookAssemblyResolve()
        {
            if (_initialized)
            {
                return true;
            }

            lock (_initLock)
            {
                // Second check inside the lock keeps two racing callers from adding the handler
                // twice.
                if (_initialized)
                {
                    return true;
                }

                try
                {
                    if (_telrarioDirectory != null && Directory.Exists(_telrarioDirectory))
                    {
                        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                        // Set only after the handler is attached, so the unlocked fast path never
                        // reports success early.
                        _initialized = true;
                    }
                }
                catch (Exception )
                {
                }
            }

            return _initialized;
        }

        private static string GetTelrarioDirectory()
        {
            string telrarioDirectory = null;
            try
            {
                RuntimeUtil runtimeUtil = new RuntimeUtil(new Wrappers.ProcessWrap(), new Wrappers.EnvironmentWrap());

                telrarioDirectory = runtimeUtil.CommonAssemblyDirectory;

                if (!Directory.Exists(telrarioDirectory))
                {
                    telrarioDirectory = null;
                    throw new DirectoryNotFoundException($"TelrarioResolver - Telrario directory not found [{telrarioDirectory}]");
                }
            }
            catch (Exception )
            {
            }
            
            return telrarioDirectory;
        }
        
        /// <summary>
        /// Returns null for anything it does not handle, letting other resolvers or the default
        /// failure proceed.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (string.IsNullOrEmpty(args?.Name))
            {
                return null;
            }

            // Prefix match on the requested name, so only assemblies whose names begin with
            // "Telrario." are handled.
            if (!args.Name.StartsWith(TELRARIO_ASSEMBLY_NAME, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                // If an assembly with this same name/full name is already loaded, just return it
                Assembly assembly = TryGetLoadedTelrarioAssembly(args.Name);
                if (assembly != null)
                {
                    return assembly;
                }

                // Otherwise, look for it in the Telrario directory. We only intervene
                // for Telrario assemblies and leave all others to the default resolution
                assembly = TryLoadTelrarioAssembly(_telrarioDirectory, args.Name);
                if (assembly != null)
                {
                    return assembly;
                }
            }
            catch (Exception )
            {
            }

            return null;
        }

        private static Assembly TryGetLoadedTelrarioAssembly(string assemblyName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var crntAssembly in assemblies)
            {
                // Matches either the full display name or the simple name, since requests may
                // carry version and key details or not.
                if (string.Equals(crntAssembly.FullName, assemblyName, StringComparison.OrdinalIgnoreCase) || string.Equals(crntAssembly.GetName()?.Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                {
                    return crntAssembly;
                }
            }

            return null;
        }

        private static Assembly TryLoadTelrarioAssembly(string telrarioDirectory, string assemblyName)
        {
            // assemblyName is often a fullname with version & PKI, so give us just the dll name
            AssemblyName assemblyNameInst = new AssemblyName(assemblyName);
            string assemblyDllName = $"{assemblyNameInst.Name}.dll";

            // Searches subfolders too; if several copies exist, the first path returned is loaded.
            string[] assemblyFiles = Directory.GetFiles(telrarioDirectory, assemblyDllName, SearchOption.AllDirectories);
            if (assemblyFiles.Length > 0)
            {
                return Assembly.LoadFrom(assemblyFiles[0]);
            }

            // Caught by the resolve handler, which then returns null.
            throw new FileNotFoundException($"TelrarioResolver - Telrario assembly [{assemblyDllName}] in Telrario directory [{telrarioDirectory}]");
        }
    }
}
