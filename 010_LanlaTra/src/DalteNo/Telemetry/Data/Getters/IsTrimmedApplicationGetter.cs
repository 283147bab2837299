/*
 * Guesses whether the running .NET Core application was trimmed by checking whether known linker
 * resource names are still embedded in the core library, using a list chosen by runtime version.
 * IsTrimmed() returns false on .NET Framework; otherwise it computes the answer once through a
 * lazy cache and logs the resource names. A failure is logged and reported as null, meaning
 * unknown.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DalteNo.Telemetry.Data.Getters
{
    public class IsTrimmedApplicationGetter
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof (IsTrimmedApplicationGetter));
        private readonly DalteNo.Utilities.IRuntimeUtil _runtimeUtil;
        /// <summary>
        /// In its default thread-safe mode, Lazy runs the lookup at most once, and a null result is
        /// cached too, so a failed lookup is not retried.
        /// </summary>
        private readonly System.Lazy<bool?> _cache;

        public IsTrimmedApplicationGetter(DalteNo.Utilities.IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
            _cache = new Lazy<bool?>(GetIsTrimmedNoCache);
        }

        public bool? IsTrimmed()
        {
            // On .NET Framework this returns false before the cache is touched, so the lazy lookup
            // runs only on .NET Core.
            if (_runtimeUtil.NetFramework)
            {
                return false;
            }
            return _cache.Value;
        }

        private bool? GetIsTrimmedNoCache()
        {
            if (_runtimeUtil.NetFramework)
            {
                return true;
            }
            Assembly coreAssembly = null;
            try
            {
                // typeof(object) resolves to the core library, which is the assembly whose
                // resource names are tested.
                coreAssembly = typeof(object).Assembly;
                var items = coreAssembly?.GetManifestResourceNames() ?? Array.Empty<string>();
                Logger.Debug("Manifest Resources in " + (coreAssembly?.Location ?? "<null>"));
                foreach (var item in items)
                {
                    Logger.Debug("  " + item);
                }
                // A string array satisfies the IList<string> overload, which does the
                // version-specific comparison.
                var isTrimmed = IsTrimmed(items);
                Logger.Debug($"IsTrimmed: {isTrimmed} (.NET Core Version: {_runtimeUtil.NetCoreVersion ?? "<null>"})");
                return isTrimmed;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Error attempting to find Manifest Resources in '{coreAssembly?.Location}'.");
                return null;
            }
        }

        /// <summary>
        /// This method returns TRUE if any of the known linker resources is
        /// missing from <paramref name="manifestResourceNames"/> or returns FALSE
        /// otherwise. If the runtime version is unknown or not supported,
        /// this method returns FALSE too.
        /// </summary>
        /// <param name="manifestResourceNames">the values from <see cref="Assembly.GetManifestResourceNames"/></param>
        public bool IsTrimmed(IList<string> manifestResourceNames)
        {
            if (_runtimeUtil.NetFramework)
            {
                return false;
            }

            var version = _runtimeUtil.NetCoreVersion;
            List<string> resourceNamesToCheck;
            if (!string.IsNullOrEmpty(version))
            {
                // Versions are matched by prefix, e.g. "6.0.25" uses the ILLink list, while
                // "8.0.1" falls to the else branch and is reported as not trimmed.
                if (version.StartsWith("7.") || version.StartsWith("6."))
                {
                    resourceNamesToCheck = [
                        "ILLink.Descriptors.xml", "ILLink.Substitutions.xml", "ILLink.LinkAttributes.xml"
                    ];
                }
                else if (version.StartsWith("5."))
                {
                    resourceNamesToCheck = [
                        "System.Private.CoreLib.xml", "ILLink.Substitutions.xml", "ILLink.LinkAttributes.xml"
                    ];
                }
                else if (version.StartsWith("3."))
                {
                    resourceNamesToCheck = [
                        "System.Private.CoreLib.xml"
                    ];
                }
                else
                {
                    Logger.Warn("Won't check for a Trimmed Application under Version: " + version);
                    return false;
                }

                // The flag is cleared by any absent name, so the method returns true when at least
                // one is missing; on 6.x with only ILLink.Descriptors.xml present, the result is
                // true.
                var anyFound = true;
                foreach (var resourceName in resourceNamesToCheck)
                {
                    if (!manifestResourceNames.Contains(resourceName))
                    {
                        anyFound = false;
                    }
                }
                return !anyFound;
            }

            // A null or empty version also yields false.
            return false;
        }
    }
}
