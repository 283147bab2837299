/*
 * Finds ASMX web service operations in loaded assemblies and reports them as routes through a
 * callback. Init stores the callback, scans every assembly already in the current AppDomain, then
 * subscribes to AssemblyLoad so that assemblies loaded later are scanned too; Dispose removes that
 * subscription. Each operation is a public instance method marked with WebMethodAttribute on a
 * WebService subclass that also carries WebServiceAttribute. It is reported with the verb POST and
 * a path made of the class name plus ".asmx". Init must run before AnalyzeAssembly, because
 * GetRoutes invokes the stored callback directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Services;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;
using NLog;

namespace LanlaTraNetFramework.RouteCoverage
{
	/// <summary>
	/// Analyzes ASMX web services to find the routes. It looks to all of the methods in the
	/// assembly that inherit from System.Web.Services.WebService and extracts the name,
	/// parameters and verb of all members marked with WebMethodAttribute.
	/// </summary>
	public class AsmxRouteDiscoverer : IRouteDiscoverer, IDisposable
	{
		/// <summary>
		/// Set by Init and invoked once for each inspected assembly that has at least one matching
		/// service type, even if that type yields no web methods.
		/// </summary>
		private Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback;
		private bool isDisposed = false;

		public void Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
		{
			Logging.LogDebug(() => "Coverage - entering AsmxRouteDiscoverer.Init");
			this.discoveredRoutesCallback = discoveredRoutesCallback;
			// This only snapshots assemblies that are loaded now; later ones reach AnalyzeAssembly
			// through the AssemblyLoad subscription below.
			var assemblies = AppDomain.CurrentDomain.GetAssemblies();
			for (int i = 0; i < assemblies.Length; i++)
			{
				var assembly = assemblies[i];
				AnalyzeAssembly(assembly);
			}

			// Monitor the loading of new assemblies.
			AppDomain.CurrentDomain.AssemblyLoad += AssemblyLoaded;
		}

		public void AnalyzeAssembly(Assembly assembly)
		{
			Logging.LogDebug(() => "Coverage - AsmxRouteDiscoverer.AnalyzeAssembly - assembly: " + assembly.FullName);
			// Assemblies rejected by this check are skipped entirely, so the callback is not
			// invoked for them.
			if (RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.Web.Services"))
			{
				GetRoutes(assembly);
			}
		}

		private void GetRoutes(Assembly assembly)
		{
			Logging.LogDebug(() => "Coverage - AsmxRouteDiscoverer.GetRoutes - assembly: " + assembly.FullName);
			var types = assembly.GetLoadableTypes();
			var serviceAttribType = typeof(WebServiceAttribute);
			var wsType = typeof(WebService);
			var operationType = typeof(WebMethodAttribute);
			// A type needs both WebServiceAttribute (searched with inherit true) and WebService as
			// a base class; either one alone is ignored.
			var operations = (from type in types
				let attributes = type.GetCustomAttributes(serviceAttribType, true)
				where attributes != null && attributes.Length != 0 && type.IsSubclassOf(wsType)
				select new {Type = type}).ToList();

			// Returning here means assemblies without services never call the callback.
			if (operations.Count == 0)
			{
				return;
			}

			var foundRoutes = new List<RouteBasedCoverageDTM>();
			foreach (var operation in operations)
			{
				// Public instance methods inherited from base classes are included as well.
				var methods = operation.Type.GetMethods(BindingFlags.Instance | BindingFlags.Public);
				var operationMethods = from method in methods
					let attrs = method.GetCustomAttributes(operationType, true)
					where attrs != null && attrs.Length != 0
					select method;

				foreach (var operationMethod in operationMethods)
				{
					var operationName = GetSignature(operation.Type, operationMethod);

					Logging.LogDebug(() => "Coverage - Found operation method " + operationName +
						" with serviceType " + operation.Type.FullName +
						". Operation Name: " + operationMethod.Name + ".");
					// The path uses the short class name, so Shop.Api.OrderService becomes
					// "OrderService.asmx" and namesakes in other namespaces share one path, while
					// the full name stays in operationName.
					var cleanPath = operation.Type.Name + ".asmx";
					foundRoutes.Add(new RouteBasedCoverageDTM(operationName,
						"ASMX Web Service", "POST", cleanPath));
				}
			}

			Logging.LogDebug(() => $"Coverage - {nameof(AsmxRouteDiscoverer)}.{nameof(GetRoutes)} - route count: {foundRoutes.Count}");

			// All routes from the assembly are delivered in one batch.
			discoveredRoutesCallback(foundRoutes);
		}

		/// <summary>
		/// returns the name of the method including the types of its parameters, e.g.:
		///
		/// Namespace.ServiceType.HiWorld(System.String name)
		/// </summary>
		/// <param name="serviceType">class -- note the class, not the service.</param>
		/// <param name="method">WebMethod of that class</param>
		public static string GetSignature(Type serviceType, MethodInfo method)
		{
			var parameters = method.GetParameters();
			// For HiWorld(string name, int n) this gives "System.String name,System.Int32 n", with
			// no space after the comma; no parameters gives "()".
			var pStr = parameters.Length == 0 ? "" : string.Join(",", parameters.Select(param => $"{param.ParameterType} {param.Name}").ToArray());
			var signature = $"{serviceType.FullName}.{method.Name}({pStr})";
			return signature;
		}

		private void AssemblyLoaded(object sender, AssemblyLoadEventArgs args)
		{
			AnalyzeAssembly(args.LoadedAssembly);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Repeated calls do nothing after the first.
			if (isDisposed)
			{
				return;
			}

			if (disposing)
			{
				AppDomain.CurrentDomain.AssemblyLoad -= AssemblyLoaded;
			}
			isDisposed = true;
		}
	}
}
