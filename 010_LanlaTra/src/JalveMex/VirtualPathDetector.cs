/*
 * Finds the application's virtual path by looking for IIS integration among the host's startup
 * filters. It matches filters by their runtime type name and wraps a match in an accessor that
 * reads its state. An out-of-process filter yields its path base, and an in-process filter yields
 * its virtual path, or "/" when that is null. An exception returns "/" with an Error source;
 * otherwise, unless exactly one fully bound IIS filter is found, the result is "/" with a
 * SelfHosted source.
 */
namespace JalveMex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.AspNetCore.Hosting;

    using NLog;

    using DalteNo.Logs;
    using LanlaTra.Utilities.Reflection;
    using JalveMex.Reflection;

    /// <summary>
    /// This class is responsible for detecting the current .NET Core application's virtual 
    /// path.
    /// </summary>
    public class VirtualPathDetector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(VirtualPathDetector));

        /// <summary>
        /// Detects the URL virtual path of the current .NET Core application.
        /// </summary>
        /// <param name="startupFilters">Information about the web host and it's startup filters.</param>
        /// <returns>The virtual path of the application, defaults to '/' if we can't</returns>
        public VirtualPathDetectionResult GetVirtualPath(IEnumerable<IStartupFilter> startupFilters)
        {
            IObjectAccessor potentialIisFilter = null;

            try
            {
                // Matching uses the simple type name, not the namespace-qualified name, so any
                // filter type with one of these names gets wrapped; every other filter maps to
                // null and is dropped.
                var filterAccessors = startupFilters
                    .Select<IStartupFilter, IObjectAccessor>(x =>
                    {
                        var name = x.GetType().Name;

                        if (name == "IISSetupFilter")
                        {
                            return new IISSetupFilterAccessor(x);
                        }
                        else if (name == "IISServerSetupFilter")
                        {
                            return new IISServerSetupFilterAccessor(x);
                        }

                        return null;
                    })
                    .Where(x => x != null)
                    .ToList();

                // With several matches only a warning is logged and no filter is chosen, so the
                // method falls through to the SelfHosted result.
                if(filterAccessors.Count > 1)
                {
                    Logger.Warn("IIS integration was configured multiple times, this shouldn't be possible and may have undefined side-effects.");
                }
                else if (filterAccessors.Count == 1)
                {
                    Logger.Trace("IIS integration was configured, attempting to detect a virtual path.");

                    potentialIisFilter = filterAccessors.Single();
                }

                // A single accessor whose IsFullyBound is false or null is ignored just like a
                // missing filter.
                if (potentialIisFilter?.IsFullyBound == true)
                {
                    if (potentialIisFilter is IISSetupFilterAccessor outProcessAccessor)
                    {
                        Logger.Trace(() => $"Out-of-process mode was detected, virtual path '{outProcessAccessor.PathBase}' was detected.");

                        // PathBase is returned as read, even if null, unlike the in-process
                        // branch, which substitutes "/".
                        return new VirtualPathDetectionResult(outProcessAccessor.PathBase, VirtualPathDetectionSource.IisOutOfProcess);
                    }
                    else if (potentialIisFilter is IISServerSetupFilterAccessor inProcessAccessor)
                    {
                        Logger.Trace(() => $"In-process mode was detected, virtual path '{inProcessAccessor.VirtualPath}' was detected.");

                        var virtualPath = inProcessAccessor.VirtualPath;

                        return new VirtualPathDetectionResult(virtualPath != null ? virtualPath : "/", VirtualPathDetectionSource.IisInProcess);
                    }
                }
            }
            catch(Exception ex)
            {
                // Any exception raised while building or reading the accessors ends up here and is
                // reported as Error rather than being rethrown.
                Logger.Warn(ex, "Failed to detect potential virtual paths.");

                return new VirtualPathDetectionResult("/", VirtualPathDetectionSource.Error);
            }

            // Reached when there is no IIS filter, more than one, or a single one that is not
            // fully bound.
            return new VirtualPathDetectionResult("/", VirtualPathDetectionSource.SelfHosted);
        }
    }
}
