using System.Web;
using Autofac;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Registries;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.AspNet.Framework;
using LanlaTra.AspNet.Framework.Pipeline;
using LanlaTra.AspNet.Registries;
using LanlaTra.AspNet.Utilities;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Registries;
using LanlaTra.Startup.Platform.Server;
using LanlaTraNetFramework.Framework;
using LanlaTraNetFramework.Logs;
using LanlaTraNetFramework.Registries;
using Telrario.TeamServer.Registries;

namespace LanlaTra.AspNet
{
    /// <summary>
    /// ASP.NET HTTP module for Telrario.NET related code.
    /// </summary>
    public class TelrarioHttpModule : IHttpModule
    {
        #region Member fields and constructors

        private IAspNetPipelineHooks _hooks;

        #endregion

        #region IHttpModule implementation

        /// <summary>
        /// Initializes a module and prepares it to handle requests. In the Init method, you can wire up
        /// the events in the ASP.NET life cycle that the module wants to participate in.
        /// </summary>
        /// <remarks>BeginRequest: at the start of the request.
        /// EndRequest: at the end of the request.</remarks>
        /// <param name="context">The HttpApplication</param>
        public void Init(HttpApplication context)
        {
            // InitializeOnce builds the host a single time even though ASP.NET calls Init for
            // every HttpApplication instance it creates.
            var jalsaTixHost = WrappedTelrarioHostBuilder.InitializeOnce<JalsaTixHost>(Configure,
                                                                                                              LogCatastrophicError);

            // When host creation fails no events are hooked, so the module lets requests through
            // without instrumentation.
            if (jalsaTixHost is { Success: true, Host: not null })
            {
                // Each application instance gets its own hooks, attached to the events of that
                // instance.
                _hooks = jalsaTixHost.Host.CreateHooks();
                _hooks.HookEvents(context);
            }
        }

        /// <summary>
        /// Disposes of the resources used by the module.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        protected void Configure(ContainerBuilder builder)
        {
            // On Azure the site name comes from the WEBSITE_SITE_NAME environment variable;
            // elsewhere it comes from the IIS site name.
            builder.Register(x => new StartupContext
                                  {
                                      ApplicationName = x.Resolve<IRuntimeUtil>().AzureEnvironment
                                                            ? x.Resolve<IEnvironmentWrap>().GetEnvironmentVariable("WEBSITE_SITE_NAME")
                                                            : SiteNameUtil.GetSiteName(),
                                      ServerExecutablePath = x.Resolve<IServerPathFactory>().GetServerPath(),
                                      ApplicationRootPath = x.Resolve<IHttpRuntime>().AppDomainAppPath,
                                      WebRootPath = x.Resolve<IHttpRuntime>().AppDomainAppPath,
                                      VirtualRootPath = x.Resolve<IHttpRuntime>().AppDomainAppVirtualPath
                                  })
                   .As<StartupContext>();

            // All registries go into a single container, so a later registration of the same
            // service replaces an earlier one.
            builder.AddRegistry<CommonRegistry>()
                   .AddRegistry<ConfigurationRegistry>()
                   .AddRegistry<SensorsRegistry>()
                   .AddRegistry<SemanticSqlAnalysisRegistry>()
                   .AddRegistry<MessageClientRegistry>()
                   .AddRegistry<TeamServerRegistry>()
                   .AddRegistry<SensorsNetFrameworkRegistry>()
                   .AddRegistry<SensorsAspNetRegistry>()
                   .AddRegistry<MediatorRegistry>()
                   .AddRegistry<TelemetryRegistry>()
                   .AddRegistry<FileAnalysisRegistry>();
        }

        private static void LogCatastrophicError(string errorMessage)
        {
            // Writes to the event log because this runs when normal logging may not be available.
            new EventLogger().LogEvent(LoggingLevel.Error, errorMessage);
        }
    }
}
