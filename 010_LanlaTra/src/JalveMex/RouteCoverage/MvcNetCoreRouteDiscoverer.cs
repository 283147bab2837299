/*
 * Gathers an application's ASP.NET Core routes each time the global build context reports a built
 * application, and hands them to the callback passed to Init. Routes come from two sources: the
 * MVC controller action descriptors of that build, and Razor Page types found by reflection over
 * every assembly loaded in the AppDomain. The constructor subscribes to build events at once, but
 * processing is gated by a flag that only Init sets. Builds that arrive earlier are queued in a
 * backlog under a shared lock and replayed by Init. Each run reports one combined list and stamps
 * the activity tracker's last-found time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.ApplicationActivity;
using LanlaTra.RouteCoverage;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.RazorPages;
using NLog;
using JalveMex.Framework;

namespace JalveMex.RouteCoverage
{
	public class MvcNetCoreRouteDiscoverer : IRouteDiscoverer
	{
		private readonly MvcNetCoreRouteMapper _descriptionToRouteMapper;
		private readonly IApplicationActivityTracker _applicationActivityTracker;
		/// <summary>
		/// Holds whatever Init received; it is invoked with ?. so a null callback drops that run's
		/// results.
		/// </summary>
		private DiscoveredRouteCallback _discoveredRoutesCallback;
		/// <summary>
		/// Set only inside Init under _processingLock; until then builds go to the backlog.
		/// </summary>
		private bool _canProcess;
		private bool _disposed;

		private readonly object _processingLock = new object();
		/// <summary>
		/// A set, so a build context raised again before Init is queued and replayed once.
		/// </summary>
		private readonly ISet<IApplicationBuildContext> _processingBacklog = new HashSet<IApplicationBuildContext>();

		public MvcNetCoreRouteDiscoverer(MvcNetCoreRouteMapper descriptionToRouteMapper, IGlobalApplicationBuildContext globalApplicationBuildContext, IApplicationActivityTracker applicationActivityTracker)
		{
			_descriptionToRouteMapper = descriptionToRouteMapper;
			_applicationActivityTracker = applicationActivityTracker;

			// Subscribing here means builds can fire before Init, which is why the backlog exists.
			globalApplicationBuildContext.ApplicationBuilt += (sender, args) =>
			{
				OnApplicationBuilt(args.BuildContext);
			};
		}

		public void Init(DiscoveredRouteCallback discoveredRoutesCallback)
		{
			_discoveredRoutesCallback = discoveredRoutesCallback;

			lock (_processingLock)
			{
				Logging.LogDebug(() => $"{nameof(MvcNetCoreRouteDiscoverer)} has been initialized, processing backlog of {_processingBacklog.Count} applications.");

				// Set before the replay so each replayed OnApplicationBuilt takes the processing
				// branch; the C# lock is re-entrant on the same thread, so those nested locks do
				// not block.
				_canProcess = true;

				foreach (var buildContext in _processingBacklog)
				{
					OnApplicationBuilt(buildContext);
				}

				// Cleared only after the loop, because changing a HashSet while enumerating it
				// throws.
				_processingBacklog.Clear();
			}
		}

		private void OnApplicationBuilt(IApplicationBuildContext buildContext)
		{
			Logging.LogDebug(() => "A new application was built, will process for routes.");

			// The check and the queueing share Init's lock, so no build can be queued after Init
			// has already drained the backlog.
			lock (_processingLock)
			{
				if (!_canProcess)
				{
					Logging.LogDebug(() => $"{nameof(MvcNetCoreRouteDiscoverer)} has not been initialized, deferring application route processing.");
					_processingBacklog.Add(buildContext);
					return;
				}

				ProcessRouteDiscovery(buildContext);
			}
		}

		private void ProcessRouteDiscovery(IApplicationBuildContext buildContext)
		{
			var actionDescriptorCollectionProvider = buildContext.GetActionDescriptorCollectionProvider();

			// Means that mvc wasn't instantiated in Startup.ConfigureServices, and that the application was built
			// for some other reason.
			if (actionDescriptorCollectionProvider is null)
			{
				return;
			}

			// Only controller actions are mapped here; Razor Pages are found separately by
			// reflection below.
			var sources = actionDescriptorCollectionProvider.ActionDescriptors.Items
				.OfType<ControllerActionDescriptor>()
				.Select(_descriptionToRouteMapper.MapActionDescriptorToRoute)
				.ToList();

			// This scan covers the whole AppDomain, not just this build, so it repeats on every
			// build.
			sources.AddRange(ProcessRazorPageRouteDiscovery());

			_discoveredRoutesCallback?.Invoke(sources);

			_applicationActivityTracker.Assemblies.LastFoundAssemblyTime = DateTime.Now;
		}

		/// <summary>
		/// Walks all loaded assemblies and keeps public, non-abstract types that inherit the Razor
		/// Page base. Its Model property decides the output: a model whose direct base is PageModel
		/// yields one item per handler method, and a model whose direct base is Page yields one GET
		/// item named after that type.
		/// </summary>
		private List<DiscoveredRouteCallbackItem> ProcessRazorPageRouteDiscovery()
		{
			var discoveredSources = new List<DiscoveredRouteCallbackItem>();

			var assemblies = AppDomain.CurrentDomain.GetAssemblies();

			for (var assemblyIndex = 0; assemblyIndex < assemblies.Length; assemblyIndex++)
			{
				var assembly = assemblies[assemblyIndex];

				// A failure in one assembly is logged and the loop goes on, keeping items already
				// found.
				try
				{
					if (!assembly.ShouldAssemblyBeInspected("Microsoft.AspNetCore.Mvc.RazorPages"))
					{
						continue;
					}

					var types = assembly.GetLoadableTypes();
					for (var typeIndex = 0; typeIndex < types.Length; typeIndex++)
					{
						var type = types[typeIndex];

						if (type.IsAbstract)
						{
							continue;
						}

						if (!type.IsPublic)
						{
							continue;
						}

						if (!type.InheritsFrom("Microsoft.AspNetCore.Mvc.RazorPages.Page"))
						{
							continue;
						}

						var properties = type.GetProperties();

						for (int i = 0; i < properties.Length; i++)
						{
							var property = properties[i];
							// Only the first property named Model is used; the break ends the
							// property scan for this type.
							if (property.Name == "Model")
							{
								// The base type is compared exactly, so a model deriving from
								// PageModel through an intermediate class matches neither branch
								// and produces nothing.
								if (property.PropertyType.BaseType == typeof(PageModel))
								{
									discoveredSources.AddRange(MapRazorPagePropertyToRoutes(property));
								}
								// If the page doesn't have a default model, generate the GET route
								else if (property.PropertyType.BaseType == typeof(Page))
								{
									var pageName = property.PropertyType.FullName;
									discoveredSources.Add(new DiscoveredRouteCallbackItem(pageName, "ASP.NET Core Razor Pages"));
								}

								break;
							}
						}

					}
				}
				catch (Exception ex)
				{
					Logging.LogWarning(() => $"Coverage - {nameof(MvcNetCoreRouteDiscoverer)}.{nameof(ProcessRazorPageRouteDiscovery)} - Error getting Razor Page routes from {assembly.FullName}. Error: {ex}");
				}
			}

			return discoveredSources;
		}

		/// <summary>
		/// An iterator, so it runs only when AddRange enumerates it, inside the caller's try block.
		/// </summary>
		private IEnumerable<DiscoveredRouteCallbackItem> MapRazorPagePropertyToRoutes(PropertyInfo pageProperty)
		{
			var pageAttributes = pageProperty.DeclaringType?.CustomAttributes ?? Enumerable.Empty<CustomAttributeData>();
			// Takes the third constructor argument of the first matching three-argument attribute
			// and strips ".cshtml", so "/Pages/Index.cshtml" becomes "/Pages/Index". If that is
			// missing or blank, the page yields no items.
			var sourceChecksum = pageAttributes
				.Where(x => x.AttributeType.FullName == "Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute")
				.Where(x => x.ConstructorArguments.Count == 3)
				.Select(x => x.ConstructorArguments[2].Value.ToString())
				.Select(x => x.Replace(".cshtml", "")).FirstOrDefault();

			if (string.IsNullOrWhiteSpace(sourceChecksum))
			{
				Logging.LogDebug(() => $"Razor page of type {pageProperty.DeclaringType?.FullName ?? "<null>"} was found to have no source identification."
					+ "No routes will be discovered for this page as no url can be generated.");
				yield break;
			}

			// DeclaredOnly excludes the public members inherited from PageModel; each remaining
			// public instance method becomes one item.
			var methods = pageProperty.PropertyType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);

			for (var methodIndex = 0; methodIndex < methods.Length; methodIndex++)
			{
				var method = methods[methodIndex];

				var signature = _descriptionToRouteMapper.GetSignatureForHandlerMethod(method);

				yield return new DiscoveredRouteCallbackItem(signature, "ASP.NET Core Razor Pages");
			}
		}

		/// <summary>
		/// Only logs the loaded assembly's name.
		/// </summary>
		public void CurrentDomain_AssemblyLoad(AssemblyLoadEventArgs assemblyLoadEventArgs, Action<IEnumerable<DiscoveredRouteCallbackItem>> discoveredRoutesCallback)
		{
			Logging.LogDebug(() => "Coverage - MvcNetCoreRouteDiscoverer.CurrentDomain_AssemblyLoad - assembly: " + assemblyLoadEventArgs.LoadedAssembly.FullName);
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Sets the flag and nothing more; a repeated call returns early.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;
		}
	}
}
