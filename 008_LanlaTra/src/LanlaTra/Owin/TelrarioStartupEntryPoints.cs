using Autofac;
using Telrario.TeamServer.Registries;
using System;
using System.Collections.Generic;
using LanlaTra.Owin.Framework;
using LanlaTra.Owin.Instrumentation.DiagnosticTimings;
using EvraRel.Reflection;
using LanlaTra.Owin.Registries;
using DalteNo;
using LanlaTraNetFramework.Logs;
using LanlaTraNetFramework.Registries;
using Telrario.LocalClient.Registries;
using LanlaTra.AspNet.Registries;
using LanlaTra.Registries;
using DalteNo.Autofac;
using DalteNo.Registries;
using DalteNo.Configurations;
using DalteNo.Logs;

namespace LanlaTra.Owin
{
	/// <summary>
	/// Main entry points for the Telrario agent running under the the Owin host.  
	/// </summary>
	public static class TelrarioStartupEntryPoints
	{
		/// <summary>
		/// Read on each request through the delegate registered with the container, so it reflects
		/// the value set during the most recent build call, and may be null when no HTTP
		/// configuration could be created.
		/// </summary>
		private static HttpConfigurationAccessor httpConfigurationInstance;

		/// <summary>
		/// Entry point that must be called via reflection by Owin host's AppBuilder in the startup.Configuration(IAppBuilder) method.
		/// Performs agent setup and sets up HTTP protection middleware.
		/// </summary>
		public static void OnAppBuilderBuild(object appBuilderInstance)
		{
			AppBuilderAccessor appBuilderAccessor = new AppBuilderAccessor(appBuilderInstance);

			OwinStartupContextFactory setupContextFactory = new OwinStartupContextFactory();

			// Without a startup context the agent does no setup at all and adds no middleware,
			// leaving the pipeline unchanged.
			if (setupContextFactory.TryCreate(appBuilderAccessor, out StartupContext context) == false)
			{
				return;
			}

			// Cache the accessor as a global
			httpConfigurationInstance = OwinStartupContextFactory.TryGetHttpConfigurationAccessor(appBuilderAccessor, out HttpConfigurationAccessor httpConfigurationAccessor)
				? httpConfigurationAccessor
				: null;

			BuildOutcome<TelrarioOwinHost> builderOutcome = TelrarioHostBuilder.InitializeOnce<TelrarioOwinHost>(
				(container) =>
				{
					container.Register(resolverContext => context);

					// A factory is registered rather than the accessor itself, so consumers read
					// the static field when they invoke it instead of capturing its value at
					// registration time.
					container.Register(resolverContext =>
					{
						return new Func<HttpConfigurationAccessor>(() =>
						{
							return httpConfigurationInstance;
						});
					});
					
					container.AddRegistry<CommonRegistry>()
						.AddRegistry<ConfigurationRegistry>()
						.AddRegistry<SensorsRegistry>()
						.AddRegistry<SemanticSqlAnalysisRegistry>()
						.AddRegistry<SensorsLocalClientRegistry>()
						.AddRegistry<MessageClientRegistry>()
						.AddRegistry<TeamServerRegistry>()
						.AddRegistry<SensorsNetFrameworkRegistry>()
						.AddRegistry<OwinRegistry>()
						.AddRegistry<OwinAssessRegistry>()
						.AddRegistry<OwinProtectRegistry>()
						.AddRegistry<MediatorRegistry>()
						.AddRegistry<TelemetryRegistry>();
				}, LogCatastrophicError);

			// On a failed build no middleware is inserted and the application runs without
			// protection.
			if (builderOutcome.Success)
			{
				WrappedTelrarioOwinMiddleware middleware = builderOutcome.Host.CreateMiddleware(httpConfigurationInstance);
				// OWIN middleware shape: given the next step, return a step that takes the
				// environment dictionary; the single middleware instance is shared by every
				// request.
				Func<Func<IDictionary<string, object>, System.Threading.Tasks.Task>, Func<IDictionary<string, object>, System.Threading.Tasks.Task>> middlewareFactory = (
					Func<IDictionary<string, object>, System.Threading.Tasks.Task > next) => {
						return (IDictionary<string, object> environment) => {
							return middleware.Invoke(next, environment);
						};
					};
				// The empty array means the factory is registered with no extra constructor
				// arguments.
				var middlewareTuple = appBuilderAccessor.ToMiddlewareFactory(middlewareFactory, new object[0]);

				// Make sure we run first in the chain to collect the timing for the request
				appBuilderAccessor.Middleware.Insert(0, middlewareTuple);
			}
		}

		private static void LogCatastrophicError(string errorMessage)
		{
			// Writes to the event log because this runs when normal logging may not be available.
			new EventLogger().LogEvent(LoggingLevel.Error, errorMessage);
		}
	}
}
