using System;
using System.Collections.Concurrent;
using DalteNo.Logs;
using DalteNo.Telemetry.StatusReports;
using LanlaTra.Model;

namespace LanlaTra.Telemetry
{
    /// <inheritdoc />
    public class AppFrameworkVersionTracker : IAppFrameworkVersionTracker
    {
        // used for low hanging volatile optimization
        private volatile bool _addedVersionTag;

        /// <summary>
        /// Holds only frameworks whose version was found. Missing entries are retried on each call.
        /// </summary>
        private readonly ConcurrentDictionary<AppFrameworkType, string> _appFrameworkVersion = new ConcurrentDictionary<AppFrameworkType, string>();

        private readonly IStatusReportDynamicTags _dynamicTags;
        private readonly IAssemblyVersionFinder _assemblyVersionFinder;

        /// <inheritdoc />
        public AppFrameworkVersionTracker(IAssemblyVersionFinder assemblyVersionFinder, IStatusReportDynamicTags dynamicTags)
        {
            _assemblyVersionFinder = assemblyVersionFinder;
            _dynamicTags = dynamicTags;
        }

        /// <inheritdoc />
        public void AddFramework(AppFrameworkType frameworkType)
        {
            // don't track unknown frameworks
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
                // if ConcurrentDictionary already has the frameworkType in it
                // just return since we've already tried determining the version
                if (_appFrameworkVersion.TryGetValue(frameworkType, out var _))
                {
                    return;
                }

                var version = DetermineVersion(frameworkType);

                /* if we couldn't find a version, don't put anything into the ConcurrentDictionary
                 * because we might be able to run DetermineVersion successfully later
                 *
                 * ie. if a user loads an app framework later in the app life cycle that wasn't previously loaded
                 */
                if (string.IsNullOrEmpty(version))
                {
                    return;
                }

                // Tags are only emitted by the thread that actually inserted, so each tag is added
                // at most once.
                if (_appFrameworkVersion.TryAdd(frameworkType, version))
                {
                    Logging.GlobalLogger.Info(() => $"Identified application framework:{frameworkType} version:{version}");

                    // dynamic tag isn't going to be correct if we fail to determine the version and then don't remove it from the ConcurrentDictionary
                    var tagName = MapFrameworkToTagName(frameworkType);

                    if (string.IsNullOrEmpty(tagName))
                    {
                        return;
                    }

                    // add the tag the first time we have a framework we support
                    if (!_addedVersionTag)
                    {
                        // Must come before the first framework tag, marking the tag format.
                        _dynamicTags.AddTag("detectedFrameworkReportVersion", "v1");
                        _addedVersionTag = true;
                    }

                    _dynamicTags.AddTag(tagName, version);
                }
            }
            catch (Exception e)
            {
                var message = "Exception while determining application framework version.";
                Logging.GlobalLogger.Warn(e, message);
            }

        }

        private string DetermineVersion(AppFrameworkType frameworkType)
        {
            switch (frameworkType)
            {
                case AppFrameworkType.Asmx:
                    // even though asmx is primarily referenced in webforms
                    // it may have been loaded by a non webforms application
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Extensions");
                case AppFrameworkType.AspNetMvc:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Mvc");
                case AppFrameworkType.AspNetWebForms:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web");
                // Shares the System.Web version with Web Forms.
                case AppFrameworkType.AspNetWebPages:
                    // even though aspnet webpages relies on asp.net mvc
                    // supporting just in case
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web");
                case AppFrameworkType.WebApi:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Http");
                case AppFrameworkType.Wcf:
                    return _assemblyVersionFinder.GetVersionForAssembly("System.ServiceModel");
                case AppFrameworkType.SignalR:
                    return _assemblyVersionFinder.GetVersionForAssembly("Microsoft.AspNet.SignalR.Core");
                case AppFrameworkType.AspNetCoreMvc:
                    return _assemblyVersionFinder.GetVersionForAssembly("Microsoft.AspNetCore.Mvc.Core");
                case AppFrameworkType.AspNetCoreRazorPages:
                    return _assemblyVersionFinder.GetVersionForAssembly("Microsoft.AspNetCore.Mvc.RazorPages");
                default:

                    Logging.GlobalLogger.Debug(() => $"Did not have handling for AppFrameworkType:{frameworkType}");

                    /* if we fall into here that means we add a framework to
                     * LanlaTra.Model AppFrameworkType but didn't add
                     * the handling in here to determine the version of that framework
                     */
                    return null;
            }
        }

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
                case AppFrameworkType.SignalR:
                    return "detectedFrameworkSignalRVersion";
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
