/*
 * Wraps whatever services-configuration object the host passes in, so that TelrarioStartupFilter
 * is also registered as an IStartupFilter. An environment variable can additionally hook assembly
 * resolution so that missing assemblies are loaded from this assembly's directory.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

#pragma warning disable 612

namespace JalveMex
{
    public class TelrarioStartupEntryPoints
    {
        public static object AddTelrarioHostingStartupWebHostBuilderConfiguration(object configServicesObj)
        {
            // Only the text "true", in any letter case, turns this on. An unset variable or any
            // other value leaves it off.
            bool tryBindingFromInstallDirectory =
                bool.TrueString.Equals(
                    Environment.GetEnvironmentVariable("TELRARIO_TRY_BINDING_FROM_INSTALL_DIRECTORY"),
                    StringComparison.OrdinalIgnoreCase);

            if (tryBindingFromInstallDirectory)
            {
                AssemblyLoadContext.Default.Resolving += Context_Resolving;
            }
            
            if (configServicesObj != null)
            {
                if (configServicesObj is Action<WebHostBuilderContext, IServiceCollection> existingConfig)
                {
                    // The delegates are combined, so the existing configuration runs first and the
                    // filter registration runs after it.
                    return existingConfig + ConfigureTelrarioServices;
                }

                // An object of any other type is returned unchanged, and no filter is registered
                // for it.
                return configServicesObj;
            }

            // With no existing configuration, only the filter registration is returned.
            return (Action<WebHostBuilderContext, IServiceCollection>)ConfigureTelrarioServices;
        }

        private static void ConfigureTelrarioServices(WebHostBuilderContext context, IServiceCollection services)
        {
            services.AddTransient<IStartupFilter, TelrarioStartupFilter>();
        }
        
        /// <summary>
        /// Resolving is raised only after default probing fails. For example, a request for Foo
        /// looks for Foo.dll beside this assembly, and returning null lets the load fail as usual.
        /// </summary>
        private static Assembly Context_Resolving(AssemblyLoadContext loadContext, AssemblyName assemblyName)
        {
            var installDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(installDirectory, assemblyName.Name + ".dll");
            if (File.Exists(path))
            {
                return Assembly.LoadFile(path);
            }

            return null;
        }
    }
}
