/*
 * Records which application frameworks the host uses and publishes each one's version as a dynamic
 * status report tag. AddFramework drops Unknown. TryAddFramework then checks a concurrent
 * dictionary so each framework is resolved once. It gets a major.minor version from
 * DetermineVersion and a tag name from MapFrameworkToTagName. A "detectedFrameworkReportVersion"
 * tag with value "v1" goes out before the first framework tag. Exceptions are logged as warnings
 * and swallowed, so callers never see detection failures.
 */
namespace LanlaTra.Telemetry
{
    using System;
    using System.Collections.Concurrent;
    using Common.Logs;
    using Common.Telemetry.StatusReports;
    using global::LanlaTra.Model;
    using NLog;

    public class AppFrameworkVersionTracker : IAppFrameworkVersionTracker
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AppFrameworkVersionTracker");
        /// <summary>
        /// Holds the version found for each framework. An entry exists only after a non-empty
        /// version was found, so its presence means the framework has already been handled.
        /// </summary>
        private readonly ConcurrentDictionary<AppFrameworkType, string> _appFrameworkVersion = new ConcurrentDictionary<AppFrameworkType, string>();
        /// <summary>
        /// Set after the report-version tag is first added, so later frameworks do not add it
        /// again.
        /// </summary>
        private volatile bool _addedVersionTag = false;
        private readonly IStatusReportDynamicTags _dynamicTags;
        private readonly IAssemblyVersionFinder _assemblyVersionFinder;

        public AppFrameworkVersionTracker(IAssemblyVersionFinder assemblyVersionFinder, IStatusReportDynamicTags dynamicTags)
        {
            _assemblyVersionFinder = assemblyVersionFinder;
            _dynamicTags = dynamicTags;
        }

        public void AddFramework(AppFrameworkType frameworkType)
        {
            // Unknown has neither an assembly nor a tag, so it is dropped before any lookup.
            if (frameworkType == AppFrameworkType.Unknown)
            {
                return;
            }

            TryAddFramework(frameworkType);
        }

        private void TryAddFramework(AppFrameworkType frameworkType)
        {
            try
            {
                // Already recorded frameworks return here, which skips the assembly scan on
                // repeated calls.
                if (_appFrameworkVersion.TryGetValue(frameworkType, out _))
                {
                    return;
                }

                var version = DetermineVersion(frameworkType);
                // A null or empty version is not stored, so a framework whose assembly is not
                // loaded yet is tried again on a later call.
                if (string.IsNullOrEmpty(version))
                {
                    return;
                }

                // Two threads can both get here for the same framework. Only the one whose TryAdd
                // succeeds logs and adds tags, so each framework's tag is sent at most once.
                if (_appFrameworkVersion.TryAdd(frameworkType, version))
                {
                    Logger.Info(() => $"Identified application framework:{frameworkType} version:{version}");

                    var tagName = MapFrameworkToTagName(frameworkType);
                    if (string.IsNullOrEmpty(tagName))
                    {
                        return;
                    }

                    if (!_addedVersionTag)
                    {
                        _dynamicTags.AddTag("detectedFrameworkReportVersion", "v1");
                        _addedVersionTag = true;
                    }

                    _dynamicTags.AddTag(tagName, version);
                }
            }
            catch (Exception e)
            {
                const string Msg = "Exception while determining application framework version.";
                Logger.Warn(e, Msg);
            }
        }

        /// <summary>
        /// Picks a representative assembly for the framework and returns its version from the
        /// finder. Types with no case here return null.
        /// </summary>
        private string DetermineVersion(AppFrameworkType frameworkType)
        {
            switch (frameworkType)
            {
                case AppFrameworkType.Asmx:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Extensions");
                case AppFrameworkType.AspNetMvc:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Mvc");
                // Web Forms and Web Pages both resolve to System.Web, so they report the same
                // version under separate tags.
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
        /// Returns null for Unknown and any unlisted type. In that case TryAddFramework keeps the
        /// version but adds no tags.
        /// </summary>
        private static string MapFrameworkToTagName(AppFrameworkType frameworkType)
        {
            switch (frameworkType)
            {
                case AppFrameworkType.Unknown:
                    return null;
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
            }

            return null;
        }
    }
}
