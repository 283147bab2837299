/*
 * Builds an MvcControllerPropertyGetter by resolving, through reflection on the loaded
 * System.Web.Mvc and System.Web assemblies, every member the getter later invokes. TryCreate walks
 * a fixed chain: ControllerContext.Controller and RouteData, RouteData.Route, Route.Url,
 * ActionDescriptor.GetParameters and ReflectedActionDescriptor.MethodInfo. When any type or member
 * cannot be found, it returns false and leaves the out parameter null. Any exception is logged at
 * trace level and also yields false, so callers only need the boolean.
 */
using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
namespace LanlaTraNetFramework.Product.Assess.RouteCoverage
{
    public class MvcControllerPropertyGetterFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MvcControllerPropertyGetterFactory");
        private const BindingFlags DefaultBindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// The context passed in only identifies the assembly. A null context throws inside the try
        /// block and comes back as false.
        /// </summary>
        public bool TryCreate(object controllerContext, [NotNullWhen(true)] out MvcControllerPropertyGetter getter)
        {
            getter = null;
            try
            {
                Assembly mvcAssembly = controllerContext
                    .GetType()
                    .Assembly;

                // A context whose runtime type is declared in any other assembly is rejected here,
                // e.g. a subclass defined in application code.
                if (mvcAssembly.GetName().Name != "System.Web.Mvc")
                {
                    return false;
                }

                Type controllerContextType = mvcAssembly.GetType("System.Web.Mvc.ControllerContext");
                if (controllerContextType == null)
                {
                    return false;
                }
                PropertyInfo controllerProperty = controllerContextType.GetProperty("Controller", DefaultBindingFlags);
                if (controllerProperty == null)
                {
                    return false;
                }
                PropertyInfo controllerRouteDataProperty = controllerContextType.GetProperty("RouteData", DefaultBindingFlags);
                if (controllerRouteDataProperty == null)
                {
                    return false;
                }

                // Routing types live in System.Web rather than in the MVC assembly, so that
                // assembly is looked up among those already loaded in the domain.
                Assembly systemWebAssembly = GetAssemblyByName("System.Web");
                if (systemWebAssembly == null)
                {
                    return false;
                }
                Type routeDataType = systemWebAssembly.GetType("System.Web.Routing.RouteData");
                if (routeDataType == null)
                {
                    return false;
                }
                PropertyInfo routeProperty = routeDataType.GetProperty("Route", DefaultBindingFlags);
                if (routeProperty == null)
                {
                    return false;
                }

                // The exact Route type is kept so that GetRoute can tell plain routes apart from
                // other route implementations.
                Type defaultRouteType = systemWebAssembly.GetType("System.Web.Routing.Route");
                if (defaultRouteType == null)
                {
                    return false;
                }
                PropertyInfo defaultRouteUrlProperty = defaultRouteType.GetProperty("Url", DefaultBindingFlags);
                if (defaultRouteUrlProperty == null)
                {
                    return false;
                }

                var actionDescriptorType = mvcAssembly.GetType("System.Web.Mvc.ActionDescriptor");
                if (actionDescriptorType == null)
                {
                    return false;
                }
                MethodInfo getParametersMethod = actionDescriptorType.GetMethod("GetParameters", DefaultBindingFlags);
                if (getParametersMethod == null)
                {
                    return false;
                }

                // Unlike the earlier lookups, these two failures are logged at debug level before
                // returning false.
                var reflectedActionDescriptorType = mvcAssembly.GetType("System.Web.Mvc.ReflectedActionDescriptor");
                if (reflectedActionDescriptorType == null)
                {
                    Logger.Debug(() => "ReflectedActionDescriptorType was null");
                    return false;
                }

                PropertyInfo actionMethodInfoProperty = reflectedActionDescriptorType.GetProperty("MethodInfo", DefaultBindingFlags);
                if (actionMethodInfoProperty == null)
                {
                    Logger.Debug(() => "ActionMethodInfoProperty was null");
                    return false;
                }

                // The cache starts with the MethodInfo property of ReflectedActionDescriptor,
                // keyed by its declaring type, so the common descriptor needs no lookup in
                // GetActionName.
                var actionNameFieldCache = new ConcurrentDictionary<Type, PropertyInfo>();
                actionNameFieldCache.TryAdd(actionMethodInfoProperty.DeclaringType ?? throw new InvalidOperationException(), actionMethodInfoProperty);

                getter = new MvcControllerPropertyGetter(
                    controllerProperty,
                    controllerRouteDataProperty,
                    routeProperty,
                    defaultRouteType,
                    defaultRouteUrlProperty,
                    getParametersMethod,
                    actionNameFieldCache);
                return true;

            }
            catch (Exception ex)
            {
                Logger.Trace(() => $"Error initializing - {ex}");
                return false;
            }
        }

        /// <summary>
        /// Matches on the simple assembly name among assemblies loaded in the current AppDomain. It
        /// returns null when none is loaded, and SingleOrDefault throws when two share the name,
        /// which TryCreate turns into false.
        /// </summary>
        private Assembly GetAssemblyByName(string name)
        {
            return AppDomain
                .CurrentDomain
                .GetAssemblies()
                .SingleOrDefault(assembly => assembly.GetName().Name == name);
        }
    }
}
