using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Events;
using DalteNo.Infrastructure;
using DalteNo.Logs;
using NLog;

using NetEnvironment = DalteNo.Env.Environment;

namespace LanlaTra.RouteCoverage
{
    /// <summary>
    /// Utility class for route coverage.
    /// </summary>
    public static class RouteCoverageUtils
    {
#region Methods

        /// <summary>
        /// Determines if route coverage is enabled.
        /// </summary>
        /// <returns>True if route coverage is enabled, false otherwise.</returns>
        public static bool IsEnabled(IConfiguration config)
        {
            // Route coverage needs both flags; assessment being off disables it whatever the
            // coverage setting says.
            return config.GetBoolValue("assess.enable") && config.GetBoolValue("agent.route_coverage.enable");
        }

        public static string ConvertToValidCoverageUri(string normalizedUri, string appVirtualPath)
        {
            if (string.IsNullOrEmpty(normalizedUri))
            {
                return "/";
            }

            if (string.IsNullOrEmpty(appVirtualPath) || appVirtualPath == "/")
            {
                return normalizedUri;
            }

            // The prefix match ignores case and does not check for a segment boundary: with the
            // virtual path "/app", "/apple" becomes "le".
            if (!string.IsNullOrEmpty(appVirtualPath) && normalizedUri.StartsWith(appVirtualPath, StringComparison.OrdinalIgnoreCase))
            {
                normalizedUri = normalizedUri.Substring(appVirtualPath.Length);
            }

            // A request for exactly the virtual path, such as "/app" with "/app", strips down to
            // an empty string and is reported as "/".
            if (string.IsNullOrEmpty(normalizedUri))
            {
                return "/";
            }

            return normalizedUri;
        }

        ///<summary>
        /// This method is used to inspect the AppDomain of the running application 
        /// to attempt to identify the technologies that are enabled and in use.
        /// </summary>
        public static List<string> RetrieveTechnologies()
        {
            // Dictionary is being used to prevent duplicates
            var technologies = new Dictionary<string, byte>();

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = assembly.GetName().Name;

                // The prefix match also covers related assemblies such as the MVC Futures package;
                // the Web API check below uses an exact name.
                if (name.StartsWith("System.Web.Mvc", StringComparison.Ordinal))
                {
                    technologies["ASP.NET MVC"] = 1;
                }

                if (name == "System.Web")
                {
                    // Loading System.Web is taken to mean both Web Forms and ASMX may be present,
                    // since both live in that assembly.
                    technologies["ASP.NET Web Forms"] = 1;
                    technologies["ASMX Web Service"] = 1;
                }

                if (name.StartsWith("System.ServiceModel", StringComparison.Ordinal))
                {
                    technologies["WCF Service"] = 1;
                }

                if (name == "System.Web.Http")
                {
                    technologies["ASP.NET Web Api"] = 1;
                }

                if (name == "Microsoft.AspNetCore.Mvc.Core")
                {
                    technologies["ASP.NET Core MVC"] = 1;
                }
            }

            foreach (var kvp in technologies)
            {
                // The key is copied per iteration by foreach, so each deferred message keeps its
                // own technology name.
                Logging.LogDebug(() => {
                    return "Coverage - technology found: " + kvp.Key;
                });
            }

            return technologies.Keys.ToList();
        }

        /// <summary>
        /// This method is used to inspect an assembly to see if it has a reference to the binding that implements
        /// an asmx web service.
        /// </summary>
        /// <returns>True if the assembly contains a reference to the web service, false otherwise.</returns>
        public static bool ShouldAssemblyBeInspected(Assembly a, string targetAssembly)
        {
            try
            {
                AssemblyName assemblyName = a.GetName();

                // always exclude the agent's own and generated assemblies
                if ((assemblyName.Name.StartsWith("Telrario")
                        && !assemblyName.Name.EndsWith(".Tests"))
                        || assemblyName.Name == "Microsoft.GeneratedCode")
                {
                    return false;
                }

                // Only the first company attribute is read, and the comparison is ordinal and case
                // sensitive.
                if (IsMicrosoftAssembly(a))
                {
                    return false;
                }

                // only return the assemblies that reference targetAssembly
                if (!ReferencesAssembly(a, targetAssembly))
                {
                    return false;
                }

                Logging.LogDebug(() => "Coverage - RouteCoverageUtils.ShouldAssemblyBeInspected - " +
                    "assembly:" + a.GetName().Name + ", codebase:" + a.Location);
            }
            catch (Exception e)
            {
                Logging.LogWarning(() =>
                                   $"Coverage - Error inspecting assembly: {a.FullName} {e}");
                return false;
            }

            return true;
        }

        ///<summary>
        /// This method is designed to perform even more in-depth inspections on an assembly to exclude Microsoft 
        /// controlled assemblies.
        /// </summary>
        private static bool IsMicrosoftAssembly(ICustomAttributeProvider assembly)
        {
            var attribute = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), inherit: true);
            if (attribute.Length > 0)
            {
                if (((AssemblyCompanyAttribute)attribute[0]).Company.StartsWith("Microsoft Corporation",
                            StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This inspects an assembly to see if it has a reference assembly, which would suggest it may contain a web service
        /// and should be iterated over.
        /// </summary>
        private static bool ReferencesAssembly(Assembly a, string assembly)
        {
            AssemblyName[] assemblies = a.GetReferencedAssemblies();
            foreach (AssemblyName name in assemblies)
            {
                // Only direct references count, matched by simple name with any version; an
                // assembly that reaches the target only through another library is not selected.
                if (name.Name == assembly)
                {
                    return true;
                }
            }
            return false;
        }
#endregion
    }
}
