using System;
using System.IO;
using System.Reflection;
using DalteNo.Logs;

namespace LanlaTraNetFramework
{
    /// <summary>
    /// ResolveHelper is used to dynamically resolve the appropriate assembly.  This is required because there are
    /// multiple versions of the LanlaTra.dll assemblies, but each can reside in the same directory and
    /// be resolved through this mechanism.
    /// </summary>
    public static class ResolveHelper
    {
        /// <summary>
        /// Guards the one-time subscription so the resolve handler is never added twice.
        /// </summary>
        private static readonly object syncObject = new object();
        /// <summary>
        /// Computed once at type load; null if the directory lookup threw or the directory does not
        /// exist.
        /// </summary>
        private static readonly string telrarioDirectory = GetTelrarioDirectory();
        /// <summary>
        /// Volatile so the unlocked first check sees a completed hook from another thread.
        /// </summary>
        private static volatile bool hookAssemblyResolveComplete;

        /// <summary>
        /// Hooks AssemblyResolve for the CurrentDomain.
        /// </summary>
        public static bool HookAssemblyResolve()
        {
            // out-of-lock for faster
            if (hookAssemblyResolveComplete)
            {
                return true;
            }

            lock (syncObject)
            {
                // double-check in case we ran late
                if (hookAssemblyResolveComplete)
                {
                    return true;
                }

                // try to catch any errors so we don't fail the overall module load
                try
                {
                    // No handler is added when the directory is missing, so the method returns
                    // false and a later call tries again.
                    if (telrarioDirectory != null && Directory.Exists(telrarioDirectory))
                    {
                        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
                        hookAssemblyResolveComplete = true;
                    }
                }
                catch (Exception)
                {
                    // NOP
                }
            }
            return hookAssemblyResolveComplete;
        }

        /// <summary>
        /// Gets the Telrario directory.
        /// </summary>
        /// <returns>the Telrario directory</returns>
        private static string GetTelrarioDirectory()
        {
            string result = null;
            try
            {
                var runtimeUtil = new RuntimeUtil();
                var path = runtimeUtil.CommonAssemblyDirectory;

                result = path;

                // Thrown only to reach the catch; the path is still returned, so callers must
                // check existence again, as HookAssemblyResolve does.
                if (!Directory.Exists(result))
                {
                    throw new DirectoryNotFoundException("TelrarioResolver - Telrario directory not found [" + result + "]");
                }
            }
            catch (Exception)
            {
                // NOP
            }
            return result;
        }

        /// <summary>
        /// Resolution for the appropriate LanlaTra.dll assembly
        /// </summary>
        /// <param name="sender">ignored</param>
        /// <param name="args">the resolution info</param>
        /// <returns>the assembly</returns>
        private static Assembly ResolveAssembly(Object sender, ResolveEventArgs args)
        {
            var name = args == null ? null : args.Name;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Only this one simple name is handled; a full display name with version or key is
            // matched by its simple name part.
            if (!name.Split(',')[0].Trim().Equals("EvraRel", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                // first try finding by the CurrentDomain
                var assembly = FindByAppDomain(name);
                if (assembly != null)
                {
                    return assembly;
                }

                // try find via file path for current domain
                Assembly assemblyCas = GetAssemblyFromCurrentDomainDirectory(telrarioDirectory, name);
                if (assemblyCas != null)
                {
                    return assemblyCas;
                }
            }
            catch (Exception)
            {
                // NOP
            }
            return null;
        }

        /// <summary>
        /// Resolve by checking the current AppDomain
        /// </summary>
        /// <param name="requestedAssemblyName">name requested</param>
        private static Assembly FindByAppDomain(string requestedAssemblyName)
        {
            Assembly[] currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < currentAssemblies.Length; i++)
            {
                // Matches either the full display name or the simple name, ignoring case.
                if (string.Equals(currentAssemblies[i].FullName, requestedAssemblyName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(currentAssemblies[i].GetName()?.Name, requestedAssemblyName, StringComparison.OrdinalIgnoreCase))
                {
                    return currentAssemblies[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Resolve by the current AppDomain filepath
        /// </summary>
        /// <param name="directoryPath">directory path from current AppDomain</param>
        /// <param name="requestedAssemblyName">name requested</param>
        private static Assembly GetAssemblyFromCurrentDomainDirectory(string directoryPath, string requestedAssemblyName)
        {
            var assemblyName = new AssemblyName(requestedAssemblyName);
            var assemblyFilename = assemblyName.Name + ".dll";
            // Searches subfolders too, and takes the first match in the order returned when
            // several copies exist.
            string[] files = Directory.GetFiles(directoryPath, assemblyFilename, SearchOption.AllDirectories);
            if (files.Length > 0)
            {
                return Assembly.LoadFrom(files[0]);
            }

            // Caught by ResolveAssembly and turned into a null result.
            throw new FileNotFoundException("TelrarioResolver - Telrario assembly [" + assemblyFilename + "] in Telrario directory [" + directoryPath + "]");
        }
    }
}
