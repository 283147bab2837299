/*
 * Static helpers for route coverage. One checks that both the assess and route coverage switches
 * are on. One strips the application's virtual path from a URI. One maps the names of loaded
 * assemblies to technology labels. One decides whether an assembly should be inspected because it
 * references a given target assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public static class RouteCoverageUtils
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("RouteCoverageUtils");

        public static bool IsEnabled(IConfiguration config)
        {
            return config.GetBoolValue("assess.enable") &&
                   config.GetBoolValue("agent.route_coverage.enable");
        }

        /// <summary>
        /// Empty input becomes "/". The prefix is stripped only when appVirtualPath is non-empty,
        /// is not "/", and starts the URI under a case-insensitive comparison. For example,
        /// "/App/home" with "/app" gives "/home", and "/app" with "/app" leaves an empty string
        /// that becomes "/".
        /// </summary>
        public static string ConvertToValidCoverageUri(string normalizedUri, string appVirtualPath)
        {
            if (String.IsNullOrEmpty(normalizedUri))
                return "/";

            if (string.IsNullOrEmpty(appVirtualPath) ||
                (appVirtualPath == "/") ||
                (!normalizedUri.StartsWith(appVirtualPath, StringComparison.OrdinalIgnoreCase)))
                return normalizedUri;

            normalizedUri = normalizedUri.Substring(appVirtualPath.Length);

            return string.IsNullOrEmpty(normalizedUri) ? "/" : normalizedUri;
        }

        public static List<string> RetrieveTechnologies()
        {
            // The dictionary acts as a set, so each label appears once even when several matching
            // assemblies are loaded. Only its keys are returned.
            var result = new Dictionary<string, byte>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            for (var i = 0; i < assemblies.Length; i++)
            {
                var name = assemblies[i].GetName().Name;
                // The checks are independent, so one name can add several labels. "System.Web"
                // alone adds both Web Forms and ASMX, while the MVC and ServiceModel checks are
                // ordinal prefix matches.
                if (name.StartsWith("System.Web.Mvc", StringComparison.Ordinal))
                {
                    result["ASP.NET MVC"] = 1;
                }

                if (name == "System.Web")
                {
                    result["ASP.NET Web Forms"] = 1;
                    result["ASMX Web Service"] = 1;
                }

                if (name.StartsWith("System.ServiceModel", StringComparison.Ordinal))
                {
                    result["WCF Service"] = 1;
                }

                if (name == "System.Web.Http")
                {
                    result["ASP.NET Web Api"] = 1;
                }

                if (name == "Microsoft.AspNetCore.Mvc.Core")
                {
                    result["ASP.NET Core MVC"] = 1;
                }
            }

            foreach (var kvp in result)
            {
                Logger.Debug(() => $"Coverage - technology found: {kvp.Key}");
            }

            return result.Keys.ToList();
        }

        /// <summary>
        /// Checks run in order and the first rejecting one returns false. An assembly passes only
        /// if it is not dynamic or reflection-only, is not a non-test Telrario assembly, is not
        /// Microsoft.GeneratedCode, is not NLog when the target is System.ServiceModel, is not
        /// Microsoft-published, and references targetAssembly.
        /// </summary>
        public static bool ShouldAssemblyBeInspected(Assembly a, string targetAssembly)
        {
            try
            {
                if (a.IsDynamic || a.ReflectionOnly)
                {
                    // entire assembly is dynamic (e.g. we shouldn't really be running into this)
                    return false;
                }

                AssemblyName name = a.GetName();

                // Telrario assemblies are skipped unless their names end in ".Tests", which keeps
                // test assemblies eligible.
                if (name.Name.StartsWith("Telrario") &&
                    !name.Name.EndsWith(".Tests"))
                {
                    return false;
                }

                if (name.Name == "Microsoft.GeneratedCode")
                {
                    // WCF dynamically generates proxies & assemblies for them. NBD
                    return false;
                }

                if (name.Name == "NLog" && targetAssembly == "System.ServiceModel")
                {
                    // there's an Assembly[System.ServiceModel] -> Assembly[NLog] dependency. NBD
                    return false;
                }

                if (IsMicrosoftAssembly(a))
                {
                    return false;
                }

                if (!ReferencesAssembly(a, targetAssembly))
                {
                    Logger.Trace(() => $"Coverage - Skipping '{name}' assembly because it does not reference target assembly '{targetAssembly}'.");
                    return false;
                }

                Logger.Debug(() => $"Coverage - Assembly: '{a.GetName().Name}', codebase: '{((a.IsDynamic) ? String.Empty : a.Location)}'.");
            }
            catch (Exception e)
            {
                Logger.Warn(e, () => $"Coverage - Error inspecting assembly '{DalteNo.Logs.Log.Mask(a.FullName)}'.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when an AssemblyCompany attribute exists and its value begins with
        /// "Microsoft Corporation" under an ordinal comparison. A missing attribute, a null company
        /// or any exception yields false.
        /// </summary>
        private static bool IsMicrosoftAssembly(Assembly assembly)
        {
            try
            {
                var attribute = assembly.GetCustomAttribute<AssemblyCompanyAttribute>();
                var value = attribute?.Company;
                return value?.StartsWith("Microsoft Corporation", StringComparison.Ordinal) == true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Compares simple names exactly and case-sensitively against direct references only.
        /// References of references are not followed.
        /// </summary>
        private static bool ReferencesAssembly(Assembly a, string assembly)
        {
            var referencedAssemblies = a.GetReferencedAssemblies();

            for (int i = 0; i < referencedAssemblies.Length; i++)
            {
                if (referencedAssemblies[i].Name == assembly)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
