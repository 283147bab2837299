/*
 * Finds the application's virtual path under IIS by wrapping the objects that ASP.NET Core's IIS
 * integration registers in accessors. Startup filters are matched by type name first, and a single
 * fully bound match decides the path and whether hosting is out-of-process or in-process. Failing
 * that, a server whose type is named IISHttpServer is checked the same way. Any exception yields
 * "/" with source Error, and finding nothing yields "/" with source SelfHosted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Utilities.Reflection;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
namespace JalveMex.Framework
{
    public class VirtualPathDetector
    {
        public VirtualPathDetectionResult GetVirtualPath(
           IEnumerable<IStartupFilter> startupFilters,
           IServer server)
        {
            try
            {
                // Filters are matched by simple type name only, with the namespace ignored;
                // unrecognised filters map to null and are removed. The IObjectAccessor cast gives
                // the lambda one common return type for both accessor kinds.
                var objectWrappedFilters = startupFilters.Select(
                    x =>
                    {
                        switch (x.GetType().Name)
                        {
                            case "IISSetupFilter":
                                return new IISSetupFilterAccessor(x);
                            case "IISServerSetupFilter":
                                return new IISServerSetupFilterAccessor(x) as IObjectAccessor;
                            default:
                                return null;
                        }
                    })
                    .Where(x => x != null)
                    .ToList();

                var numberOfConfigurations = objectWrappedFilters.Count;

                // With more than one match the code only warns; no path is taken from the filters,
                // and the server check below still runs.
                if (numberOfConfigurations > 1)
                {
                    Logger.Warn("IIS integration was configured multiple times, this shouldn't be possible and may have undefined side-effects.");
                }
                else if (numberOfConfigurations == 1)
                {
                    Logger.Trace("IIS integration was configured, attempting to detect a virtual path.");

                    var startup = objectWrappedFilters.Single();
                    // A filter accessor that is not fully bound gives no result here, so control
                    // falls through to the server check.
                    if (startup.IsFullyBound)
                    {
                        if (startup is IISSetupFilterAccessor isOutOfProc &&
                            isOutOfProc is var outOfProcess)
                        {
                            Logger.Trace(() =>
                                string.Format(
                                    "Out-of-process mode was detected, virtual path '{0}' was detected.",
                                    outOfProcess.PathBase));

                            // PathBase is used with only a string cast; the "/" default applied on
                            // the in-process branches is not applied here.
                            return new VirtualPathDetectionResult(
                                (string)outOfProcess.PathBase,
                                VirtualPathDetectionSource.IisOutOfProcess);
                        }

                        if (startup is IISServerSetupFilterAccessor isInProc &&
                            isInProc is var inProcess)
                        {
                            Logger.Trace(() => "In-process mode was detected, virtual path '" + inProcess.VirtualPath + "' was detected.");
                            string virtualPath = inProcess.VirtualPath;
                            // A null in-process path is treated as the site root "/".
                            if (virtualPath == null)
                            {
                                virtualPath = "/";
                            }
                            return new VirtualPathDetectionResult(
                                    virtualPath,
                                    VirtualPathDetectionSource.IisInProcess);
                        }
                    }
                }

                // A null server yields a null name here, so this branch is skipped.
                if (server?.GetType().Name == "IISHttpServer")
                {
                    var accessor = new IISHttpServerAccessor(server);
                    if (accessor.IsFullyBound)
                    {
                        Logger.Trace(() => "In-process mode was detected, virtual path '" + accessor.VirtualPath + "' was detected.");
                        string virtualPath = accessor.VirtualPath;
                        if (virtualPath == null)
                        {
                            virtualPath = "/";
                        }
                        return new VirtualPathDetectionResult(
                            virtualPath,
                            VirtualPathDetectionSource.IisInProcess);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from inspecting the filters or the server lands here and is
                // reported as "/" with the Error source.
                Logger.Warn(e, "Failed to detect potential virtual paths.");
                return new VirtualPathDetectionResult("/", VirtualPathDetectionSource.Error);
            }

            // Reached when no filter or server matched, when several filters matched and the
            // server did not, or when the matching accessors were not fully bound.
            return new VirtualPathDetectionResult("/", VirtualPathDetectionSource.SelfHosted);
        }

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("VirtualPathDetector");
    }

    /// <summary>
    /// Pairs the detected path with how it was found; both properties have public setters, so
    /// callers can change them after construction.
    /// </summary>
    public class VirtualPathDetectionResult
    {
        public VirtualPathDetectionResult(string virtualPath, VirtualPathDetectionSource source)
        {
            VirtualPath = virtualPath;
            Source = source;
        }

        public string VirtualPath { get; set; }

        public VirtualPathDetectionSource Source { get; set; }
    }
}
