/*
 * Records the version of each application framework the app is found to use and publishes it as a
 * dynamic status-report tag. AddFramework drops None, and TryAddFramework then returns early if
 * that framework was already recorded. Otherwise it asks the assembly version finder for the
 * version of the framework's assembly, stores the first non-empty result and logs it. It then adds
 * a one-time report-version marker tag followed by the framework's own tag. Any exception on this
 * path is logged as a warning and swallowed.
 */
using LanlaTra.Model;
using System.Collections.Concurrent;
using DalteNo.Logs;
using NLog;
using System.Collections.Generic;
using DalteNo.Telemetry.StatusReports;

namespace LanlaTra.Telemetry
{
    public class AppFrameworkVersionTracker : IAppFrameworkVersionTracker
    {
        /// <summary>
        /// A key is present only once a non-empty version was found for that framework. A failed
        /// lookup stores nothing, so the next call for that framework scans the loaded assemblies
        /// again.
        /// </summary>
        private readonly ConcurrentDictionary<AppFrameworkType, string> _appFrameworkVersion = new ConcurrentDictionary<AppFrameworkType, string>();
        private static readonly ILogger Logger = NLogManager.CreateLogger("AppFrameworkVersionTracker");

        // Since we only want to add this tag at most once.
        private volatile bool _addedVersionTag;

        private readonly IStatusReportDynamicTags _dynamicTags;
        private readonly IAssemblyVersionFinder _assemblyVersionFinder;

        public AppFrameworkVersionTracker(IAssemblyVersionFinder assemblyVersionFinder, IStatusReportDynamicTags dynamicTags)
        {
            _assemblyVersionFinder = assemblyVersionFinder;
            _dynamicTags = dynamicTags;
        }

        public void AddFramework(AppFrameworkType frameworkType)
        {
            if (frameworkType == AppFrameworkType.None)
            {
                return;
            }

            TryAddFramework(frameworkType);
        }

        private void TryAddFramework(AppFrameworkType frameworkType)
        {
            try
            {
                // Skips the assembly scan for a framework that is already recorded.
                if (_appFrameworkVersion.TryGetValue(frameworkType, out _))
                {
                    return;
                }

                var version = DetermineVersion(frameworkType);
                // Null comes back for types with no mapping or when the assembly is not loaded
                // yet. Nothing is stored, so a later call can still succeed once the assembly has
                // loaded.
                if (string.IsNullOrEmpty(version))
                {
                    return;
                }

                // If two threads both pass the earlier check, only the caller whose TryAdd
                // succeeds logs and adds tags. The other caller's version is discarded.
                if (_appFrameworkVersion.TryAdd(frameworkType, version))
                {
                    Logger.Info(() => $"Identified application framework:{frameworkType} version:{version}");

                    var tagName = MapFrameworkToTagName(frameworkType);
                    if (string.IsNullOrEmpty(tagName))
                    {
                        return;
                    }

                    // The marker tag is added before the first framework tag, and the flag then
                    // stops later frameworks from adding it again.
                    if (_addedVersionTag == false)
                    {
                        _dynamicTags.AddTag("detectedFrameworkReportVersion", "v1");
                        _addedVersionTag = true;
                    }

                    _dynamicTags.AddTag(tagName, version);
                }
            }
            catch (System.Exception e)
            {
                // Errors from the version finder or the tag store end up here. They are logged and
                // not rethrown, so AddFramework does not throw from this path.
                var message = "Exception while determining application framework version.";
                Logger.Warn(e, message);
            }
        }

        private string DetermineVersion(AppFrameworkType frameworkType)
        {
            switch (frameworkType)
            {
                case AppFrameworkType.Asmx:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Extensions");
                case AppFrameworkType.AspNetMvc:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Mvc");
                case AppFrameworkType.AspNetWebForms:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web");
                case AppFrameworkType.AspNetWebPages:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web");
                case AppFrameworkType.WebApi:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Http");
                case AppFrameworkType.Wcf:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.ServiceModel");
                case AppFrameworkType.AspNetCoreMvc:
                    return _assemblyVersionFinder.GetVersionForAssembly("Microsoft.AspNetCore.Mvc.Core");
                case AppFrameworkType.AspNetCoreRazorPages:
                    return _assemblyVersionFinder.GetVersionForAssembly("Microsoft.AspNetCore.Mvc.RazorPages");
                default:
                    Logger.Debug(() => $"Did not have handling for AppFrameworkType:{frameworkType}");
                    return null;
            }
        }

        /// <summary>
        /// Gives the status-report tag name for each framework type that DetermineVersion handles.
        /// The tag value is the version string that was stored.
        /// </summary>
        private static string MapFrameworkToTagName(AppFrameworkType frameworkType)
        {
            switch (frameworkType)
            {
                case AppFrameworkType.Asmx:
                    return "detectedFrameworkAsmxVersion";
                case AppFrameworkType.AspNetMvc:
                    return "detectedFrameworkAspNetMvcVersion";
                case AppFrameworkType.AspNetWebForms:
                    return "detectedFrameworkAspNetWebFormsVersion";
                case AppFrameworkType.AspNetWebPages:
                    return "detectedFrameworkAspNetWebPagesVersion";
                case AppFrameworkType.WebApi:
                    return "detectedFrameworkWebApiVersion";
                case AppFrameworkType.Wcf:
                    return "detectedFrameworkWcfVersion";
                case AppFrameworkType.AspNetCoreMvc:
                    return "detectedFrameworkAspNetCoreMvcVersion";
                case AppFrameworkType.AspNetCoreRazorPages:
                    return "detectedFrameworkAspNetCoreRazorPagesVersion";
                default:
                    return null;
            }
        }
    }
}
