/*
 * Records the version of each detected application framework once and publishes it as a status
 * report tag. A caller reports a framework type through AddFramework; the version is read from the
 * matching loaded assembly, stored in a concurrent dictionary keyed by type, then tagged under a
 * framework-specific name. The first tag published also adds a report-format tag, so readers can
 * tell which tag scheme is in use. Any failure is logged as a warning and never reaches the
 * caller.
 */
namespace LanlaTra.Telemetry.Data
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using DalteNo;
    using DalteNo.Logs;
    using DalteNo.Telemetry;
    using DalteNo.Telemetry.StatusReports;
    using LanlaTra.Model;
    using NLog;

    public class AppFrameworkVersionTracker : IAppFrameworkVersionTracker
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(typeof(AppFrameworkVersionTracker).Name);

        /// <summary>
        /// Holds only successfully determined versions, so a type whose version came back null or
        /// empty is looked up again on a later call, for example after its assembly has loaded.
        /// </summary>
        private readonly ConcurrentDictionary<AppFrameworkType, string> _appFrameworkVersion = new();
        private readonly IStatusReportDynamicTags _dynamicTags;
        private readonly IAssemblyVersionFinder _assemblyVersionFinder;
        /// <summary>
        /// Volatile so that a thread other than the one that set it reads the current value without
        /// caching it.
        /// </summary>
        private volatile bool _addedVersionTag;

        public AppFrameworkVersionTracker(IAssemblyVersionFinder assemblyVersionFinder, IStatusReportDynamicTags dynamicTags)
        {
            _assemblyVersionFinder = assemblyVersionFinder;
            _dynamicTags = dynamicTags;
        }

        public void AddFramework(AppFrameworkType frameworkType)
        {
            // Unknown has no assembly to inspect, so it is dropped before any lookup or logging.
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
                // The lookup avoids a reflection scan for types already recorded. Two threads can
                // both pass it, but TryAdd below lets only one of them log and tag.
                if (_appFrameworkVersion.TryGetValue(frameworkType, out _))
                {
                    return;
                }

                var version = DetermineVersion(frameworkType);
                if (version == null || string.IsNullOrEmpty(version))
                {
                    return;
                }

                // An exception thrown after this point still leaves the entry stored, so that
                // framework is not tagged on a later call.
                if (_appFrameworkVersion.TryAdd(frameworkType, version))
                {
                    Logger.Info(() => $"Identified application framework: {frameworkType} version: {version}");
                    var tagName = MapFrameworkToTagName(frameworkType);
                    // AzureFunctions has a version case but no tag name, so it is stored and
                    // logged with no tag added.
                    if (tagName == null || string.IsNullOrEmpty(tagName))
                    {
                        return;
                    }

                    // Set after the first framework tag, so the report-version tag goes out before
                    // any framework tag does.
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
                Logger.Warn(e, "Exception while determining application framework version.");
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
                // Web Forms and Web Pages both read the System.Web version but publish it under
                // separate tags.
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
                case AppFrameworkType.AzureFunctions:
                    return _assemblyVersionFinder.GetVersionForAssembly("Microsoft.Azure.WebJobs.Host");
                case AppFrameworkType.Grpc:
                    return _assemblyVersionFinder.GetVersionForAssembly("Grpc.Core.Api");
            }

            // Any type without a case returns null, which TryAddFramework treats as "not yet
            // known".
            Logger.Debug(() => $"{nameof(DetermineVersion)} Did not have handling for {nameof(AppFrameworkType)}: {frameworkType}");
            return null;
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
                case AppFrameworkType.AspNetCoreMvc:
                    return "detectedFrameworkAspNetCoreMvcVersion";
                case AppFrameworkType.AspNetCoreRazorPages:
                    return "detectedFrameworkAspNetCoreRazorPagesVersion";
                case AppFrameworkType.Grpc:
                    return "detectedFrameworkGrpcVersion";
            }

            Logger.Debug(() => $"{nameof(MapFrameworkToTagName)} Did not have handling for {nameof(AppFrameworkType)}: {frameworkType}");
            return null;
        }
    }
}
