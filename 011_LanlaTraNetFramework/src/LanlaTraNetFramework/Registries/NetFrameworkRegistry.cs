/*
 * Registers .NET Framework services into a DryIoc container: an application-info singleton built
 * from ASP.NET runtime paths and the site name, wrappers around framework statics, the protect
 * hook builder, two action factories, and a configuration override that decides whether file-based
 * configuration is read. The delegates run only when their service is first resolved, so
 * IEnvironment and IConfig must be registered by then.
 */
using DalteNo.Configurations;
using DalteNo.DryIoc.Extensions;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Protect;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Sensors.DataFlow.Protect;
using LanlaTraNetFramework.Sensors.DataFlow.Source;
using LanlaTraNetFramework.Sensors.DataFlow.Trigger;
using LanlaTraNetFramework.Sensors.Utilities;
using LanlaTraNetFramework.Utilities;
using LanlaTraNetFramework.WebModule;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using LanlaTra.Sensors.Utilities;
using System;
using DryIoc;

namespace LanlaTraNetFramework.Registries
{
    public class NetFrameworkRegistry : IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            container.RegisterDelegate(resolver =>
            {
                var env = resolver.Resolve<IEnvironment>();
                var appDomainPath = System.Web.HttpRuntime.AppDomainAppPath;
                // On Azure the name comes from the WEBSITE_SITE_NAME variable; elsewhere
                // SiteNameUtil supplies it.
                var appName = RuntimeUtil.IsAzureEnvironment()
                    ? env.GetEnvironmentVariable("WEBSITE_SITE_NAME")
                    : SiteNameUtil.GetSiteName();

                return new AppInfo(resolver.Resolve<IConfig>(),
                    CmdUtil.ServerPath,
                    System.Web.HttpRuntime.AppDomainAppVirtualPath,
                    appDomainPath,
                    appName,
                    AppDomain.CurrentDomain.FriendlyName);
            }, Reuse.Singleton);

            container.Register<IConfigurationManager, ConfigurationManagerWrap>();
            // DryIoc rejects disposable transients by default; this opt-in allows it, and the
            // resolver is responsible for disposing each instance.
            container.Register<IFileWatcher, FileWatcherWrap>(setup: Setup.With(allowDisposableTransient: true));
            container.Register<IHttpUtility, HttpUtilityWrap>();
            container.Register<TelrarioModuleInstance>();

            // Replace makes this registration win over any ConfigurationOverrides registered
            // earlier for the same service.
            container.RegisterDelegate(context =>
                {
                    var env = context.Resolve<IEnvironment>();
                    var isContainer = env.GetEnvironmentVariable("TELRARIO__AGENT__DOTNET__CONTAINER");
                    var legacyIsContainer = env.GetEnvironmentVariable("AGENT__DOTNET__CONTAINER");
                    // Either the current or the legacy variable counts when it equals "true" in
                    // any casing; a null value compares false.
                    var containerEnvVarIsSet = "true".Equals(isContainer, StringComparison.InvariantCultureIgnoreCase) 
                        || "true".Equals(legacyIsContainer, StringComparison.InvariantCultureIgnoreCase);

                    // File source stays enabled in a container or on Azure; for example,
                    // AGENT__DOTNET__CONTAINER=TRUE gives DisableFileSource = false.
                    return new ConfigurationOverrides { DisableFileSource = !containerEnvVarIsSet && !RuntimeUtil.IsAzureEnvironment() };
                },
                Reuse.Singleton,
                ifAlreadyRegistered: IfAlreadyRegistered.Replace);
            container.Register<IProtectHookBuilder, NetFrameworkProtectHookBuilder>(Reuse.Singleton);
            container.Register<TriggerActionFactory>();
            container.Register<SourceActionFactory>();
        } 
    }
}
