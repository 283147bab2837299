/*
 * Reports ASP.NET Web API routes through an injected analyzer. Init first asks the analyzer for
 * route patterns across all loaded assemblies. If there are none, it stops, does not attach the
 * AssemblyLoad handler, and never scans later assemblies. Otherwise it asks the analyzer for
 * routes from each assembly and then from each newly loaded one. A failure in one assembly is
 * logged as a warning and does not stop the others.
 */
using System;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.RouteCoverage;
using NLog;

namespace LanlaTra.AspNet.RouteCoverage
{
	public class WebApiRouteDiscoverer : IRouteDiscoverer, IDisposable
	{
		private readonly IAspNetRouteAnalyzer _aspNetRouteAnalyzer;

		/// <summary>
		/// Filled once in Init; a null or empty value leaves both Init and the load handler without
		/// work.
		/// </summary>
		private System.Collections.Generic.List<RoutePattern> _routePatterns;

		private DiscoveredRouteCallback _discoveredRoutesCallback;

		private bool _disposed;

		public WebApiRouteDiscoverer(IAspNetRouteAnalyzer aspNetRouteAnalyzer)
		{
			_aspNetRouteAnalyzer = aspNetRouteAnalyzer;
		}

		public void Init(DiscoveredRouteCallback discoveredRoutesCallback)
		{
			Logging.LogDebug(new LogMessageGenerator(() => "Coverage - entering WebApiRouteDiscoverer.Init"));
			_discoveredRoutesCallback = discoveredRoutesCallback;
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			_routePatterns = _aspNetRouteAnalyzer.GetRoutePatterns(assemblies);
			// Returning here also skips the handler subscription at the end of Init.
			if (_routePatterns == null || !_routePatterns.Any())
			{
				Logging.LogDebug(new LogMessageGenerator(() => "Coverage - WebApiRouteDiscoverer.Init - route pattern was not found"));
				return;
			}
			Assembly[] array = assemblies;
			for (int i = 0; i < array.Length; i++)
			{
				Assembly assembly = array[i];
				try
				{
					// Uses the callback parameter itself, while the load handler reads the same
					// callback back from the field.
					_aspNetRouteAnalyzer.GetRoutes(assembly, discoveredRoutesCallback, "ASP.NET Web Api");
				}
				catch (Exception ex)
				{
					Logging.LogWarning(new LogMessageGenerator(() => $"Coverage - {"WebApiRouteDiscoverer"}.{"Init"} - Error getting Web API routes from {assembly.FullName}. Error: {ex}"));
				}
			}
			// Attached only after every existing assembly has been tried.
			AppDomain.CurrentDomain.AssemblyLoad += CurrentDomainAssemblyLoad;
		}

		private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			Logging.LogVerbose(new LogMessageGenerator(() => "Coverage - WebApiRouteDiscoverer.CurrentDomainAssemblyLoad - assembly: " + args.LoadedAssembly.FullName));
			// As in Init, a failure here is logged rather than propagated out of the AssemblyLoad
			// handler.
			if (_routePatterns != null && _routePatterns.Any())
			{
				try
				{
					_aspNetRouteAnalyzer.GetRoutes(args.LoadedAssembly, _discoveredRoutesCallback, "ASP.NET Web Api");
				}
				catch (Exception ex)
				{
					Logging.LogWarning(new LogMessageGenerator(() => $"Coverage - {"WebApiRouteDiscoverer"}.{"CurrentDomainAssemblyLoad"} - Error getting Web API routes from {args.LoadedAssembly.FullName}. Error: {ex}"));
				}
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Guards against a second call, so the handler is detached at most once.
			if (_disposed)
			{
				return;
			}
			if (disposing)
			{
				AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomainAssemblyLoad;
			}
			_disposed = true;
		}
	}
}
