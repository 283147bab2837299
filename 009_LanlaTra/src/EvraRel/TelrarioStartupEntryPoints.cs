/*
 * Hooks the agent into an OWIN application while the host builds it. The builder is wrapped, a
 * startup context is derived from it, and the agent host is initialized with that context and the
 * listed registries. If either step fails, the pipeline is left unchanged. Otherwise the host's
 * middleware is adapted to OWIN's delegate shape and inserted into the builder's middleware list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.DryIoc.Extensions;
using LanlaTra;
using EvraRel.Owin;
using EvraRel.Registries;
using EvraRel.Reflection;
using LanlaTraNetFramework.Registries;
using LanlaTra.Registries;

namespace EvraRel
{
	public static class TelrarioStartupEntryPoints
	{
		/// <summary>
		/// The entrypoint for the agent
		/// </summary>
		/// <param name="appBuilderInstance"></param>
		public static void OnAppBuilderBuild(object appBuilderInstance)
		{
			StartupContext startupContext;
			AppBuilderAccessor accessor = new AppBuilderAccessor(appBuilderInstance);

			var factory = new OwinStartupContextFactory();

			if (!factory.TryCreate(accessor, out startupContext))
			{
				return;
			}

			var result = TelrarioHostBuilder.InitializeOnce<TelrarioOwinHost>(container =>
			{
				// Makes the captured startup context resolvable from the container.
				DryIoc.Registrator.RegisterDelegate(container, r => startupContext);

				container
					.AddRegistry<CommonRegistry>()
					.AddRegistry<ConfigurationRegistry>()
					.AddRegistry<Sensors.Registries.SensorsRegistry>()
					.AddRegistry<SqlSemanticAnalysisRegistry>()
					.AddRegistry<MessageClientRegistry>()
					.AddRegistry<TeamServerRegistry>()
					.AddRegistry<SensorsNetFrameworkRegistry>()
					.AddRegistry<Sensors4Registry>()
					.AddRegistry<OwinRegistry>()
					;
			});

			if (!result.Success)
			{
				return;
			}

			var middleware = result.Host.CreateMiddleware();
			// Given the next application function, returns one that passes the environment and
			// next to the host middleware.
			Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>> middlewareInput =
				next => environment => middleware.Invoke(next, environment);
			var middlewareFactoryInput = accessor.ToMiddlewareFactory(middlewareInput);

			// Index 0 places it ahead of every middleware already registered.
			accessor.Middleware.Insert(0, middlewareFactoryInput);
		}
	}
}
