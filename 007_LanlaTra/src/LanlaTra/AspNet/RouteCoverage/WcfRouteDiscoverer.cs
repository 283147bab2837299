/*
 * Reports WCF service operations as coverage routes, both for assemblies already loaded and for
 * any loaded later through the AppDomain AssemblyLoad event. Each assembly passes a shared
 * inspection gate before it is scanned. Service contract types that are not marked as generated
 * code are matched to concrete classes in the same assembly. Each contract operation on each of
 * those classes becomes one signature, and the whole batch goes to the callback saved by Init.
 * Dispose detaches the load handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.CodeDom.Compiler;
using LanlaTra.RouteCoverage;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;
using System.ServiceModel.Web;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.RouteCoverage
{
	public class WcfRouteDiscoverer : IRouteDiscoverer, IDisposable
	{
		/// <summary>
		/// Turns a service type and one of its contract methods into the signature string reported
		/// for a route.
		/// </summary>
		private readonly IRouteSignatureBuilder _routeSignatureBuilder;

		/// <summary>
		/// Assigned in Init before any assembly is scanned, because GetRoutes calls it directly
		/// with no null check.
		/// </summary>
		private DiscoveredRouteCallback _discoveredRoutesCallback;

		private bool _disposed;

		public WcfRouteDiscoverer(IRouteSignatureBuilder routeSignatureBuilder)
		{
			_routeSignatureBuilder = routeSignatureBuilder;
		}

		public void Init(DiscoveredRouteCallback discoveredRoutesCallback)
		{
			Logging.LogDebug(new LogMessageGenerator(() => "Coverage - entering WcfRouteDiscoverer.Init"));
			_discoveredRoutesCallback = discoveredRoutesCallback;
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly assembly in assemblies)
			{
				AnalyzeAssembly(assembly);
			}
			// The handler is attached only after the existing assemblies are scanned; Dispose
			// removes it again.
			AppDomain.CurrentDomain.AssemblyLoad += CurrentDomainAssemblyLoad;
		}

		private void AnalyzeAssembly(Assembly assembly)
		{
			// The shared helper decides, from the assembly and the given reference name, whether
			// the assembly is worth scanning at all.
			if (RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.ServiceModel"))
			{
				Logging.LogDebug(new LogMessageGenerator(() => "Coverage - WcfRouteDiscoverer.AnalyzeAssembly - assembly: " + assembly.FullName));
				GetRoutes(assembly);
			}
		}

		private void GetRoutes(Assembly assembly)
		{
			Logging.LogDebug(new LogMessageGenerator(() => "Coverage - WcfRouteDiscoverer.GetRoutes - Analyzing " + assembly.FullName));
			Type[] loadableTypes = assembly.GetLoadableTypes();
			Type serviceModelAttribute = typeof(ServiceContractAttribute);
			Type generatedCodeAttribute = typeof(GeneratedCodeAttribute);
			Type operationContractAttribute = typeof(OperationContractAttribute);
			// Keeps types carrying ServiceContractAttribute, including inherited ones, and drops
			// any that also carry GeneratedCodeAttribute.
			List<Type> contractTypes = loadableTypes.Select((Type t) => new
			{
				t,
				serviceAttr = t.GetCustomAttributes(serviceModelAttribute, inherit: true)
			}).Where(a => a.serviceAttr != null && a.serviceAttr.Length != 0).Select(a => new
			{
				a,
				generatedCodeAttr = a.t.GetCustomAttributes(generatedCodeAttribute, inherit: true)
			})
				.Where(a => a.generatedCodeAttr != null && a.generatedCodeAttr.Length == 0)
				.Select(a => a.a.t)
				.ToList();
			if (contractTypes.Count == 0)
			{
				// Assemblies with no qualifying contract return here, so the callback is not
				// invoked for them.
				return;
			}
			List<DiscoveredRouteCallbackItem> routeList = new List<DiscoveredRouteCallbackItem>();
			foreach (Type operationType in contractTypes)
			{
				// Only concrete classes count as implementations, the contract itself when it is one;
				// a contract with no implementation in this same assembly yields nothing.
				List<Type> implementationTypes = loadableTypes.Where((Type t) => operationType.IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToList();
				if (implementationTypes.Count != 0)
				{
					// Operations are read from the contract type, not the implementation, and only
					// public instance methods with OperationContractAttribute count; the first
					// such attribute is kept.
					MethodInfo[] methodBaseList = operationType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
					var operations = (from m in methodBaseList
					select new
					{
						m = m,
						operationAttr = m.GetCustomAttributes(operationContractAttribute, inherit: true)
					}).Where(a => a.operationAttr != null && a.operationAttr.Length != 0).Select(a => new
					{
						Method = a.m,
						OperationContractAttribute = (OperationContractAttribute)a.operationAttr[0]
					}).ToList();
					if (operations.Count != 0)
					{
						// Every implementation is paired with every operation, so 2 implementing
						// classes and 3 operations give 6 route items.
						foreach (Type implementationType in implementationTypes)
						{
							foreach (var operation in operations)
							{
								// The signature is built from the unwrapped type, so a wrapper
								// class reports the same route as the class it wraps.
								Type serviceType = GetTypeWithoutUnityWrapper(implementationType);
								string signature = _routeSignatureBuilder.CreateSignature(serviceType, operation.Method);
								routeList.Add(new DiscoveredRouteCallbackItem(signature, "WCF Service"));
							}
						}
					}
				}
			}
			Logging.LogDebug(new LogMessageGenerator(() => $"Coverage - {"WcfRouteDiscoverer"}.{"GetRoutes"} - route count: {routeList.Count}"));
			// Called once per scanned assembly that has contracts, even when no implementation was
			// found and the list is empty.
			_discoveredRoutesCallback(routeList);
		}

		/// <summary>
		/// Strips generated wrapper types by following their non-public instance "target" field
		/// type, or the base type when that field is absent, until the full name no longer has the
		/// wrapper prefix.
		/// </summary>
		public static Type GetTypeWithoutUnityWrapper(Type serviceType)
		{
			if (serviceType == null)
			{
				return null;
			}
			while (serviceType.FullName.StartsWith("DynamicModule.ns.Wrapped_"))
			{
				FieldInfo fieldInfo = serviceType.GetField("target", BindingFlags.Instance | BindingFlags.NonPublic);
				if (fieldInfo != null)
				{
					serviceType = fieldInfo.FieldType;
				}
				else
				{
					serviceType = serviceType.BaseType;
				}
			}
			return serviceType;
		}

		private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			AnalyzeAssembly(args.LoadedAssembly);
		}

		private static string GetVerbForOperation(MethodInfo method)
		{
			// WebGetAttribute wins outright and gives "GET".
			if (method.GetCustomAttributes(typeof(WebGetAttribute), inherit: true).Length > 0)
			{
				return "GET";
			}
			object[] customAttributes = method.GetCustomAttributes(typeof(WebInvokeAttribute), inherit: true);
			// Only the first WebInvokeAttribute is examined; its Method is returned when set,
			// otherwise "POST", which is also the result when no web attribute is present.
			foreach (object attribute in customAttributes)
			{
				WebInvokeAttribute webInvokeAttribute = (WebInvokeAttribute)attribute;
				if (!string.IsNullOrEmpty(webInvokeAttribute.Method))
				{
					return webInvokeAttribute.Method;
				}
				return "POST";
			}
			return "POST";
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Repeated calls do nothing, so the handler is removed at most once.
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
