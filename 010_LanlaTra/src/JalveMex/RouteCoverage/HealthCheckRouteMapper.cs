using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using NLog;
using LanlaTra.RouteCoverage;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using JalveMex.Framework;

namespace JalveMex.RouteCoverage
{
	/// <summary>
	/// A IHealthCheck route mapper, since this is not magical at all, don't have to duplicate an HttpRouteMapper,
	/// so just piggyback off Startup Post.
	/// </summary>
	public class HealthCheckRouteMapper : IHealthCheckRouteMapper, IDisposable
	{
		/// <summary>
		/// Local instance of logger.
		/// </summary>
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HealthCheckRouteMapper));

		/// <summary>
		/// Reference to the DiscoveredRouteRepository.
		/// </summary>
		private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
		
		/// <summary>
		/// Reference to the GlobalApplicationBuildContext.
		/// </summary>
		private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;

		/// <summary>
		/// If we can process.
		/// </summary>
		private bool _canProcess;
		
		/// <summary>
		/// Application Build Context backlog.
		/// </summary>
		private readonly ISet<IApplicationBuildContext> _processingBacklog = new HashSet<IApplicationBuildContext>();

		/// <summary>
		/// The processing lock.
		/// </summary>
		private readonly object _processingLock = new object();
		
		/// <inheritdoc />
		public HealthCheckRouteMapper(IDiscoveredRouteRepository discoveredRouteRepository, IGlobalApplicationBuildContext globalApplicationBuildContext)
		{
			_discoveredRouteRepository = discoveredRouteRepository;
			_globalApplicationBuildContext = globalApplicationBuildContext;
			// The handler stays subscribed until Dispose, so any application that finishes startup
			// before Init is queued rather than lost.
			globalApplicationBuildContext.PostStartup += PostStartup;
		}

		/// <inheritdoc />
		public void Init()
		{
			// Runs under the same lock as OnPostStartup, so a callback arriving during Init waits
			// until the backlog is drained and the flag is set.
			lock (_processingLock)
			{
				Logger.Debug(() => $"Initialized, processing backlog of {_processingBacklog.Count} applications.");
				// Set before draining because OnPostStartup checks this flag and would otherwise
				// put each backlog entry straight back into the set.
				_canProcess = true;
				
				foreach (IApplicationBuildContext buildContext in _processingBacklog)
				{
					// OnPostStartup takes the same lock again; this works because C# monitors are
					// reentrant on the owning thread.
					OnPostStartup(buildContext);
				}
				
				// The backlog is only filled while the flag is false, so after this point it stays
				// empty.
				_processingBacklog.Clear();
			}
		}

		/// <summary>
		/// Callback for the IGlobalApplicationBuildContext PostStartup. 
		/// </summary>
		/// <param name="a">The triggering object.</param>
		/// <param name="args">the PostStartupEventArgs</param>
		public void PostStartup(object a, PostStartupEventArgs args)
		{
			OnPostStartup(args.BuildContext);
		}

		/// <summary>
		/// Actual callback for post startup.
		/// </summary>
		/// <param name="buildContext">
		/// The build context.
		/// </param>
		private void OnPostStartup(IApplicationBuildContext buildContext)
		{	
			Logger.Debug(() => "Post Startup callback, will process for routes.");

			lock (_processingLock)
			{
				// In the initialization, can only process this once we have been initialized. 
				if (!_canProcess)
				{
					Logger.Debug(() => "Not been initialized, deferring post startup application route processing.");
					// The set holds each build context once, so a repeated callback for the same
					// context before Init is processed only once.
					_processingBacklog.Add(buildContext);
					return;
				}

				// The route sequence is lazy, so the reflection walk runs inside AddRoutes while
				// the lock is still held.
				_discoveredRouteRepository.AddRoutes(GetHealthCheckRoutes(buildContext.GetRouteOptions()));
			}
		}

		/// <summary>
		/// Discover application health check routes.
		/// </summary>
		/// <param name="routeOptions">
		/// The routeOptions.
		/// </param>
		/// <returns>
		/// The <see cref="IEnumerable{DiscoveredRouteItem}"/>. 
		/// </returns>
		private IEnumerable<DiscoveredRouteItem> GetHealthCheckRoutes(IEnumerable<IOptions<RouteOptions>> routeOptions)
		{
			Logger.Debug(() => "GetHealthCheckRoutes will process for health check routes.");

			if (routeOptions == null)
			{
				// A null options list yields no routes, so AddRoutes gets an empty sequence.
				yield break;
			}

			// Reading Value on each IOptions wrapper gives the resolved RouteOptions.
			foreach (RouteOptions options in routeOptions.Select(r => r.Value))
			{
				// look for health check options
				PropertyInfo endpointDataSourceProperty = options
					.GetType()
					.GetProperty("EndpointDataSources", BindingFlags.Instance | BindingFlags.NonPublic);

				if (endpointDataSourceProperty == null)
				{
					// The endpoint data sources are read through a non-public property; when it
					// cannot be found, these options are skipped.
					continue;
				}

				ICollection<Microsoft.AspNetCore.Routing.EndpointDataSource> endpointDataSource = endpointDataSourceProperty.GetValue(options) as ICollection<Microsoft.AspNetCore.Routing.EndpointDataSource>;
				if (endpointDataSource == null)
				{
					continue;
				}

				foreach (Microsoft.AspNetCore.Routing.EndpointDataSource endpoint in endpointDataSource)
				{
					Type endpointType = endpoint.GetType();
					if (endpointType == null)
					{
						continue;
					}

					// Only data sources whose type matches this namespace and name by string are
					// inspected; all other data sources are ignored.
					if (endpointType.Namespace != "Microsoft.AspNetCore.Routing" || endpointType.Name != "ModelEndpointDataSource")
					{
						continue;
					}

					foreach (Microsoft.AspNetCore.Http.Endpoint e in endpoint.Endpoints)
					{
						// Only RouteEndpoint carries a RoutePattern, so other endpoint kinds are
						// skipped.
						if (!(e is Microsoft.AspNetCore.Routing.RouteEndpoint r))
						{
							continue;
						}

						// A health-check endpoint is recognised by the type of the object its
						// request delegate is bound to; null-conditional access skips endpoints
						// with no delegate or no target.
						Type t = r.RequestDelegate?.Target?.GetType();
						if (t == null)
						{
							continue;
						}

						if (t.Namespace != "Microsoft.AspNetCore.Diagnostics.HealthChecks" || t.Name != "HealthCheckMiddleware")
						{
							continue;
						}

						string routeRawText = r.RoutePattern.RawText;
						// Each route is reported with a fixed framework label and GET; the raw
						// pattern is used both in the display name and as the route.
						yield return new DiscoveredRouteItem(
							$"Health Check: {routeRawText}",
							"ASP.NET Core MVC",
							"GET",
							routeRawText);
					}
				}
			}
		}

		/// <inheritdoc />
		public void Dispose()
		{
			// Unsubscribing releases the global context's reference to this instance, and no later
			// PostStartup callbacks arrive.
			_globalApplicationBuildContext.PostStartup -= PostStartup;
		}
	}
}
