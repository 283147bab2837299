using DalteNo.Configurations;
using DalteNo.Logs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanlaTra.RouteCoverage
{
    public static class RouteCoverageUtils
    {
        /// <summary>
        /// Determines if the configuration says Route Coverage should be enabled
        /// </summary>
        public static bool IsEnabled(IConfiguration config)
        {
            return config.GetBoolValue("assess.enable") && config.GetBoolValue("agent.route_coverage.enable");
        }

        public static string ConvertToValidCoverageUri(string normalizedUri, string appVirtualPath)
        {
            // if the application called from Telrario Route Coverage, we need to remove the virtual directory from the uri 
            if (!string.IsNullOrEmpty(normalizedUri))
            {
                // A root virtual path of "/" is never stripped, so leading slashes stay on URIs of
                // applications installed at the site root.
                if (string.IsNullOrEmpty(appVirtualPath) || appVirtualPath != "/")
                {
                    // The prefix is matched without regard to case, e.g. "/App/home" with "/app"
                    // becomes "/home".
                    if (!string.IsNullOrEmpty(appVirtualPath) && normalizedUri.StartsWith(appVirtualPath, StringComparison.OrdinalIgnoreCase))
                    {
                        normalizedUri = normalizedUri.Substring(appVirtualPath.Length);
                    }
                }
            }
            else
            {
                return "/";
            }

            // A URI that equals the virtual path exactly is reduced to an empty string, which is
            // reported as "/".
            return !string.IsNullOrEmpty(normalizedUri) ? normalizedUri : "/";
        }

        public static List<string> RetrieveTechnologies()
        {
            // Since we're counting the number of times that we scan these files
            // Keep in a temp dictionary so we don't report it multiple times.
            var technologies = new Dictionary<string, byte>();
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var i = 0; i < loadedAssemblies.Length; i++)
            {
                var name = loadedAssemblies[i].GetName().Name;
                // This prefix check also matches assemblies such as System.Web.Mvc.Futures.
                if (name.StartsWith("System.Web.Mvc", StringComparison.Ordinal))
                {
                    technologies["ASP.NET MVC"] = 1;
                    continue;
                }

                // Exact matches keep System.Web.Http and other System.Web.* assemblies from being
                // counted as Web Forms.
                if (name == "System.Web")
                {
                    technologies["ASP.NET Web Forms"] = 1;
                    technologies["ASMX Web Service"] = 1;
                    continue;
                }

                if (name.StartsWith("System.ServiceModel", StringComparison.Ordinal))
                {
                    technologies["WCF Service"] = 1;
                    continue;
                }

                if (name == "System.Web.Http")
                {
                    technologies["ASP.NET Web Api"] = 1;
                    continue;
                }

                if (name == "Microsoft.AspNetCore.Mvc.Core")
                {
                    technologies["ASP.NET Core MVC"] = 1;
                    continue;
                }
            }


            using (var enumerator = technologies.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var technology = enumerator.Current;
                    // The lambda copies the current entry into a local, so each deferred log
                    // message reports its own technology.
                    Logging.LogDebug(() => $"Coverage - technology found: {technology.Key}");
                }
            }

            return technologies.Keys.ToList();
        }

        /// <summary>
        /// Determines if this assembly is a candidate for inspection for routes
        /// </summary>
        /// <param name="assembly">[in] assembly</param>
        /// <param name="targetAssembly">[in] name of an assembly that we are targeting; only true if 'assembly' references this assembly</param>
        /// <returns>returns true if this assembly should be analyzed for MVC routes</returns>
        public static bool ShouldAssemblyBeInspected(Assembly assembly, string targetAssembly)
        {
            try
            {
                var name = assembly.GetName();

                // Customization added to test the exclusion of the .NET assemblies which causes
                // the Coverage Mapping to take a longer time.
                // The agent's own assemblies are excluded, except for the .Tests assemblies
                if (name.Name.StartsWith("Telrario") && !name.Name.EndsWith(".Tests")) { return false; }

                if (name.Name == "Microsoft.GeneratedCode") return false;
                // Assemblies whose company attribute begins with "Microsoft Corporation" are never
                // scanned for routes.
                if (assembly.IsMicrosoft()) return false;

                //We want only the assemblies that directly references a Technology (ASP.NET, WebAPi, MVC, Core, or webforms),
                //NOT an assembly that references another assembly that references a technology.                
                if (!ReferencesAssembly(assembly, targetAssembly)) return false;

                Logging.LogDebug(() => "Coverage - RouteCoverageUtils.ShouldAssemblyBeInspected - assembly:" + assembly.GetName().Name + ", codebase:" + assembly.Location);

            }
            catch (Exception e)
            {
                Logging.LogWarning(() => $"Coverage - Error inspecting assembly: {assembly.FullName} {e}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines if this assembly is provided by Microsoft
        /// </summary>
        private static bool IsMicrosoft(this ICustomAttributeProvider assembly)
        {
            var companyInfo = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);

            // Only the first company attribute is checked; an assembly without one is treated as
            // not Microsoft.
            if (companyInfo.Length > 0 && ((AssemblyCompanyAttribute)companyInfo[0]).Company.StartsWith("Microsoft Corporation", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if this assembly has a reference to another assembly, by name
        /// </summary>
        /// <param name="assemblyName">name of assembly</param>
        private static bool ReferencesAssembly(Assembly assembly, string assemblyName)
        {
            var referencedAssemblies = assembly.GetReferencedAssemblies();
            for (int i = 0; i < referencedAssemblies.Length; i++)
            {
                if (referencedAssemblies[i].Name == assemblyName)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
