using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public static class RouteCoverageUtils
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("RouteCoverageUtils");

        /// <summary>
        /// Route coverage needs both the assess feature and its own flag; either one off disables
        /// it.
        /// </summary>
        public static bool IsEnabled(IConfiguration config)
        {
            return config.GetBoolValue("assess.enable") &&
                   config.GetBoolValue("agent.route_coverage.enable");
        }

        /// <summary>
        /// Strips the application virtual path so coverage URIs are relative to the app, e.g.
        /// "/sample/home" under "/sample" becomes "/home".
        /// </summary>
        public static string ConvertToValidCoverageUri(string normalizedUri, string appVirtualPath)
        {
            if (string.IsNullOrEmpty(normalizedUri))
            {
                return "/";
            }

            // Most of the time we won't needs to continue.
            if (string.IsNullOrEmpty(appVirtualPath) ||
                appVirtualPath == "/" ||
                !normalizedUri.StartsWith(appVirtualPath, StringComparison.OrdinalIgnoreCase))
            {
                return normalizedUri;
            }

            // Only the prefix length is removed, so "/samplex" under "/sample" becomes "x" without
            // a leading slash.
            normalizedUri = normalizedUri.Substring(appVirtualPath.Length);

            // Edge case where input is something like appvirtualpath=/sample and uri=/sample.
            if (string.IsNullOrEmpty(normalizedUri))
            {
                return "/";
            }

            return normalizedUri;
        }

        public static List<string> RetrieveTechnologies()
        {
            // Used as a set; the byte value is unused and keys keep their first-insertion position
            // in the returned list.
            var technologies = new Dictionary<string, byte>();

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                var assemblyName = assemblies[i].GetName().Name;

                if (assemblyName.StartsWith("System.Web.Mvc", StringComparison.Ordinal))
                {
                    technologies["ASP.NET MVC"] = 1;
                }

                // System.Web alone is taken as evidence of both Web Forms and ASMX.
                if (assemblyName == "System.Web")
                {
                    technologies["ASP.NET Web Forms"] = 1;
                    technologies["ASMX Web Service"] = 1;
                }

                if (assemblyName.StartsWith("System.ServiceModel", StringComparison.Ordinal))
                {
                    technologies["WCF Service"] = 1;
                }

                if (assemblyName == "System.Web.Http")
                {
                    technologies["ASP.NET Web Api"] = 1;
                }

                if (assemblyName == "Microsoft.AspNetCore.Mvc.Core")
                {
                    technologies["ASP.NET Core MVC"] = 1;
                }
            }

            foreach (var kvp in technologies)
            {
                Logger.Debug(() => $"Coverage - technology found: {kvp.Key}");
            }

            return technologies.Keys.ToList();
        }

        /// <summary>
        /// Decides which loaded assemblies are scanned for routes of the given target; any
        /// exception during the checks means the assembly is skipped.
        /// </summary>
        public static bool ShouldAssemblyBeInspected(Assembly a, string targetAssembly)
        {
            try
            {
                // Dynamic and reflection-only assemblies are never scanned.
                if (a.IsDynamic || a.ReflectionOnly)
                {
                    return false;
                }

                var name = a.GetName();

                // Filter out assemblies not relevant to route coverage feature but would otherwise slow things quite a bit.
                // Filter out the agent's own library assemblies (but keep its unit test assemblies)
                if (name.Name.StartsWith("Telrario") && !name.Name.EndsWith(".Tests"))
                {
                    return false;
                }

                if (name.Name == "Microsoft.GeneratedCode")
                {
                    return false;
                }

                // NLog is excluded only when scanning for WCF routes.
                if (name.Name == "NLog" && targetAssembly == "System.ServiceModel")
                {
                    return false;
                }

                // Try to filter out Microsoft assemblies.
                if (IsMicrosoftAssembly(a))
                {
                    return false;
                }

                // If the assembly does not reference this target behavior do not scan it. This helps performance.
                if (!ReferencesAssembly(a, targetAssembly))
                {
                    Logger.Trace(() => $"Coverage - Skipping '{name}' assembly because it does not reference target assembly '{targetAssembly}'.");
                    return false;
                }
                
                Logger.Debug(() => "Coverage - Assembly: '" + a.GetName().Name + "', codebase: '" +
                                    (a.IsDynamic ? string.Empty : a.Location) + "'.");
            }
            catch (Exception e)
            {
                Logger.Warn(e, () => $"Coverage - Error inspecting assembly '{Log.Mask(a.FullName)}'.");
                return false;
            }

            return true;
        }

        /// <summary>Determine whether the assembly is from Microsoft.
        /// This loops through the attributes and looks for the AssemblyCompany attribute.
        /// This is brittle and cannot assume Telrario and Microsoft are the only publishers but
        /// this is to reduce the amount of assemblies and types that need to be evaluated.
        /// </summary>
        /// <returns>True if the AssemblyCompanyAttribute is from Microsoft</returns>
        private static bool IsMicrosoftAssembly(Assembly assembly)
        {
            // Attribute lookup failures are swallowed and the assembly is treated as not from
            // Microsoft, so it may still be scanned.
            try
            {
                var attribute = assembly.GetCustomAttribute<AssemblyCompanyAttribute>();
                var company = attribute?.Company;
                return company?.StartsWith("Microsoft Corporation", StringComparison.Ordinal) == true;
            }
            catch
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Checks only direct references, not transitive ones.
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
