namespace LanlaTra.AspNet.RouteCoverage
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Web.Services;
	using DalteNo.Logs;
	using DalteNo.Utilities;
	using LanlaTra.RouteCoverage;

	/// <summary>
	///     Implementations of the <see cref="IRouteDiscoverer" /> interface are responsible for creating
	///     and notifying TeamServer of our application routes.
	/// </summary>
	public class AsmxRouteDiscoverer : IRouteDiscoverer, IDisposable
	{
		/// <summary>
		///     Callback responsible for submitting the discovered routes
		/// </summary>
		private DiscoveredRouteCallback _discoveredRoutesCallback;

		/// <summary>
		///     RouteSignatureBuilder used to generate route signatures
		/// </summary>
		private readonly IRouteSignatureBuilder _routeSignatureBuilder;

		/// <summary>
		///     Track whether Dispose has been called.
		/// </summary>
		private bool _disposed;

		/// <summary>
		///     Initializes a new instance of the <see cref="AsmxRouteDiscoverer" /> class.
		/// </summary>
		/// <param name="routeSignatureBuilder">
		///     RouteSignatureBuilder instance used to generate route signatures
		/// </param>
		public AsmxRouteDiscoverer(IRouteSignatureBuilder routeSignatureBuilder)
		{
			this._routeSignatureBuilder = routeSignatureBuilder;
		}

		/// <summary>
		///     Passes route data to TeamServer for eventual logging and inventory
		///
		///     Currently handles:
		///     * ASMX Based Web Services
		/// </summary>
		/// <param name="discoveredRoutesCallback">
		///     Callback responsible for submitting the discovered routes
		/// </param>
		public void Init(DiscoveredRouteCallback discoveredRoutesCallback)
		{
			// The callback is stored before any scan because GetRoutes invokes it for every
			// assembly that has services.
			Logging.LogDebug(() => $"Coverage - entering AsmxRouteDiscoverer.Init");
			this._discoveredRoutesCallback = discoveredRoutesCallback;

			var assemblies = AppDomain.CurrentDomain.GetAssemblies();

			foreach (var assembly in assemblies)
			{
				// Assemblies that are already loaded are scanned here. Ones loaded later are
				// caught by the AssemblyLoad handler.
				this.AnalyzeAssembly(assembly);
			}

			/* Watch for new assemblies being loaded. */
			AppDomain.CurrentDomain.AssemblyLoad += this.CurrentDomainAssemblyLoad;
		}

		/// <summary>
		///     The analyze assembly.
		/// </summary>
		/// <param name="assembly">
		///     The assembly.
		/// </param>
		public void AnalyzeAssembly(Assembly assembly)
		{
			// Only assemblies that pass this check with "System.Web.Services" are scanned. The
			// same filter applies to assemblies loaded later.
			if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.Web.Services"))
			{
				return;
			}

			Logging.LogDebug(() => "Coverage - AsmxRouteDiscoverer.AnalyzeAssembly - assembly: " + assembly.FullName);
			this.GetRoutes(assembly);
		}

		/// <summary>
		///     The get routes.
		/// </summary>
		/// <param name="assembly">
		///     The assembly.
		/// </param>
		private void GetRoutes(Assembly assembly)
		{
			Logging.LogDebug(() => "Coverage - AsmxRouteDiscoverer.GetRoutes - assembly: " + assembly.FullName);
			var typeList = assembly.GetLoadableTypes();

			var webServiceAttributeType = typeof(WebServiceAttribute);
			var webServiceType = typeof(WebService);
			var webMethodAttributeType = typeof(WebMethodAttribute);

			// A type counts only if it carries WebServiceAttribute, inherited ones included, and
			// also derives from WebService. An attributed type that does not derive from
			// WebService is ignored.
			var typeListWithAttribute = typeList
				.Select(
					t => new
					{
						type = t,
						attributes = t.GetCustomAttributes(webServiceAttributeType, true),
					})
				.Where(a => a.attributes != null &&
							a.attributes.Length > 0 &&
							a.type.IsSubclassOf(webServiceType))
				.Select(t => t.type)
				.ToList();

			// Assemblies with no services return without calling the callback, so it only receives
			// non-empty batches from here.
			if (typeListWithAttribute.Count == 0)
			{
				return;
			}

			var routeList = new List<DiscoveredRouteCallbackItem>();
			foreach (var type in typeListWithAttribute)
			{
				// Only public instance methods are considered. Static or non-public methods marked
				// WebMethod are not reported.
				var methodList = type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
				.Select(
					m => new
					{
						method = m,
						attributes = m.GetCustomAttributes(webMethodAttributeType, true)
					})
				.Where(a => a.attributes != null &&
							a.attributes.Length > 0)
				.Select(a => a.method)
				.ToList();

				if (methodList.Count == 0)
				{
					continue;
				}

				foreach (var method in methodList)
				{
					// Each route's signature comes from both the declaring service type and the
					// method. A method inherited by two services therefore yields two routes.
					var routeSignature = this._routeSignatureBuilder.CreateSignature(type, method);
					routeList.Add(new DiscoveredRouteCallbackItem(routeSignature, "ASMX Web Service"));
				}
			}

			// All routes for one assembly are reported in a single callback call.
			Logging.LogDebug(() => $"Coverage - {nameof(AsmxRouteDiscoverer)}.{nameof(this.GetRoutes)} - route count: {routeList.Count}");

			// Invoke the callback to report the discovered method
			this._discoveredRoutesCallback(routeList);
		}

		/// <summary>
		///     The current domain assembly load.
		/// </summary>
		/// <param name="sender">
		///     The sender.
		/// </param>
		/// <param name="args">
		///     The args.
		/// </param>
		private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			// This runs on whichever thread loaded the assembly, so the callback may be invoked
			// concurrently with other work.
			this.AnalyzeAssembly(args.LoadedAssembly);
		}

		/// <summary>
		///     The dispose.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		///     The dispose.
		/// </summary>
		/// <param name="disposing">
		///     The disposing.
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
			// Repeated Dispose calls do nothing. The handler is detached only once.
			if (this._disposed)
			{
				return;
			}

			// The handler is detached only on explicit disposal. Until then the AppDomain event
			// keeps this instance reachable.
			if (disposing)
			{
				// Remove event handlers
				AppDomain.CurrentDomain.AssemblyLoad -= this.CurrentDomainAssemblyLoad;
			}

			this._disposed = true;
		}
	}
}
