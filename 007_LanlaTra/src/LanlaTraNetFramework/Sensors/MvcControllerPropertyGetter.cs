/*
 * Reads the controller, route, action name and parameters from ASP.NET MVC controller contexts and
 * action descriptors through reflection, without a compile-time reference to System.Web.Mvc. Init
 * must be called first with a controller context. It resolves the needed types and members from
 * the System.Web.Mvc and System.Web assemblies and returns false as soon as any lookup fails. The
 * other public methods reuse the members Init stored. GetActionName also caches, per descriptor
 * type, the property that exposes the action's MethodInfo, in a concurrent dictionary that calls
 * on several threads can share.
 */
using DalteNo.Logs;
using NLog;
using System;
using System.Reflection;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;

namespace LanlaTraNetFramework.Sensors
{
    public class MvcControllerPropertyGetter
    {
        private PropertyInfo _controllerProperty;
        private PropertyInfo _routeDataProperty;
        private PropertyInfo _routeProperty;
        private Type _defaultRouteType;
        private PropertyInfo _defaultRouteUrlProperty;
        private MethodInfo _getParametersMethod;
        /// <summary>
        /// Created only in Init, so GetActionName needs a successful Init before its first call.
        /// </summary>
        private ConcurrentDictionary<Type, PropertyInfo> _actionNameFieldCache;

        private static readonly ILogger Logger = NLogManager.CreateLogger("MvcControllerPropertyGetter");
        /// <summary>
        /// Includes non-public members, unlike the public-only lookups in
        /// ActionDescriptorReflector.
        /// </summary>
        private const BindingFlags DefaultBindingFlags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;

        public bool Init(object controllerContext)
        {
            try
            {
                var mvc = controllerContext.GetType().Assembly;
                // Only contexts whose type comes from the System.Web.Mvc assembly are accepted;
                // any other context returns false before any field is set.
                if (mvc.GetName().Name != "System.Web.Mvc") return false;

                var controllerContextType = mvc.GetType("System.Web.Mvc.ControllerContext");
                if (controllerContextType is null) return false;

                var controllerProperty = controllerContextType.GetProperty("Controller", DefaultBindingFlags);
                if (controllerProperty is null) return false;

                var routeDataProperty = controllerContextType.GetProperty("RouteData", DefaultBindingFlags);
                if (routeDataProperty is null) return false;

                // The routing types are found by searching the assemblies already loaded in the
                // current AppDomain for one named System.Web.
                var systemWebRouting = GetAssemblyByName("System.Web");
                if (systemWebRouting is null) return false;

                var routeDataType = systemWebRouting.GetType("System.Web.Routing.RouteData");
                if (routeDataType is null) return false;

                var routeProperty = routeDataType.GetProperty("Route", DefaultBindingFlags);
                if (routeProperty is null) return false;

                var defaultRouteType = systemWebRouting.GetType("System.Web.Routing.Route");
                if (defaultRouteType is null) return false;

                var defaultRouteUrlProperty = defaultRouteType.GetProperty("Url", DefaultBindingFlags);
                if (defaultRouteUrlProperty is null) return false;

                var actionDescriptorType = mvc.GetType("System.Web.Mvc.ActionDescriptor");
                if (actionDescriptorType is null) return false;

                var getParametersMethod = actionDescriptorType.GetMethod("GetParameters", DefaultBindingFlags);
                if (getParametersMethod is null) return false;

                // ReflectedActionDescriptor's MethodInfo property is resolved here to seed the
                // action-name cache.
                var reflectedActionDescriptorType = mvc.GetType("System.Web.Mvc.ReflectedActionDescriptor");
                if (reflectedActionDescriptorType is null)
                {
                    Logger.Debug(() => "Init - reflectedActionDescriptorType was null");
                    return false;
                }

                var actionMethodInfoProperty = reflectedActionDescriptorType.GetProperty("MethodInfo", DefaultBindingFlags);
                if (actionMethodInfoProperty is null)
                {
                    Logger.Debug(() => "Init - actionMethodInfoProperty was null");
                    return false;
                }

                _controllerProperty = controllerProperty;
                _routeDataProperty = routeDataProperty;
                _routeProperty = routeProperty;
                _defaultRouteType = defaultRouteType;
                _defaultRouteUrlProperty = defaultRouteUrlProperty;
                _getParametersMethod = getParametersMethod;
                _actionNameFieldCache = new ConcurrentDictionary<Type, PropertyInfo>();
                // A null DeclaringType throws here, and the catch below turns that into a false
                // result.
                _actionNameFieldCache.TryAdd(actionMethodInfoProperty.DeclaringType ?? throw new InvalidOperationException(), actionMethodInfoProperty);
                return true;
            }
            catch (Exception ex)
            {
                // Reflection failures are logged only at trace level and reported as false.
                Logger.Trace(() => $"{nameof(Init)}: Error initializing - {ex}");
            }
            return false;
        }

        /// <summary>
        /// Returns null for a null descriptor and an empty string when no MethodInfo can be read;
        /// otherwise it returns the action method's name.
        /// </summary>
        public string GetActionName(object objActionDescriptor)
        {
            if (objActionDescriptor is null) return null;

            var type = objActionDescriptor.GetType();

            MethodInfo action;
            if (_actionNameFieldCache.TryGetValue(type, out var actionMethodInfoProperty))
            {
                action = actionMethodInfoProperty.GetValue(objActionDescriptor) as MethodInfo;
            }
            else
            {
                // A type not in the cache is checked for MethodInfo first and then for
                // TaskMethodInfo.
                actionMethodInfoProperty = type.GetProperty("MethodInfo", DefaultBindingFlags);
                if (actionMethodInfoProperty is null)
                {
                    actionMethodInfoProperty = type.GetProperty("TaskMethodInfo", DefaultBindingFlags);
                    if (actionMethodInfoProperty is null)
                    {
                        // A type with neither property is not cached, so it is checked again on
                        // each call.
                        return string.Empty;
                    }
                }

                // TryAdd ignores a key that is already present, so concurrent first calls for the
                // same type don't fail.
                _actionNameFieldCache.TryAdd(actionMethodInfoProperty.DeclaringType ?? throw new InvalidOperationException(), actionMethodInfoProperty);
                action = actionMethodInfoProperty.GetValue(objActionDescriptor) as MethodInfo;
            }

            if (action is null)
            {
                Logger.Debug(() => "GetActionName - methodInfo was null");
                return string.Empty;
            }
            return action.Name;
        }

        private Assembly GetAssemblyByName(string name)
        {
            // SingleOrDefault throws if two loaded assemblies share the name; in Init that
            // exception is caught and gives false.
            return AppDomain.CurrentDomain.GetAssemblies().
                   SingleOrDefault(assembly => assembly.GetName().Name == name);
        }

        /// <summary>
        /// Returns the namespace-qualified name of the controller's runtime type, or null if Init
        /// never stored the Controller property or any value along the way is null.
        /// </summary>
        public string GetControllerType(object controllerContext)
        {
            if (controllerContext is null) return null;

            var controllerProperty = _controllerProperty;
            if (controllerProperty is null) return null;

            var controller = controllerProperty.GetValue(controllerContext, null);
            if (controller is null) return null;

            return controller.GetType().ToString();
        }

        /// <summary>
        /// Uses the members Init stored without checking them for null. Only an exact Route
        /// instance yields its URL template in lowercase, e.g. "Home/{ID}" becomes "home/{id}"; any
        /// other route type, subclasses of Route included, yields that type's name.
        /// </summary>
        public string GetRoute(object controllerContext)
        {
            if (controllerContext is null) return null;

            var routeData = _routeDataProperty.GetValue(controllerContext, null);
            if (routeData is null) return null;

            var route = _routeProperty.GetValue(routeData, null);
            if (route is null) return null;

            if (route.GetType() != _defaultRouteType)
            {
                return route.GetType().ToString();
            }

            var routePath = _defaultRouteUrlProperty.GetValue(route, null) as string;

            var normalisedPath = routePath?.ToLower();
            // A Route whose Url is null falls back to the Route type's name.
            if (normalisedPath is null)
            {
                normalisedPath = _defaultRouteType.ToString();
            }

            return normalisedPath;
        }

        /// <summary>
        /// Uses the same "Type name, Type name" format as the Web API reflector, but returns null
        /// rather than an empty string when there are no parameters or any parameter can't be read.
        /// </summary>
        public string GetParameters(object objActionDescriptor)
        {
            if (objActionDescriptor is null) return null;
            Type parameterDescriptorType = null;
            PropertyInfo parameterTypeProperty = null;
            PropertyInfo parameterNameProperty = null;

            try
            {
                if (!(_getParametersMethod.Invoke(objActionDescriptor, null) is Array parameters) ||
                    parameters.Length == 0)
                {
                    return null;
                }

                var strBuilder = new StringBuilder();
                foreach (var parameter in parameters)
                {
                    // The property lookups come from the first parameter's type and are reused for
                    // the remaining parameters within this call only.
                    if (parameterDescriptorType is null)
                    {
                        parameterDescriptorType = parameter.GetType();
                    }
                    if (parameterTypeProperty is null)
                    {
                        parameterTypeProperty = parameterDescriptorType.GetProperty("ParameterType", DefaultBindingFlags);
                    }

                    if (parameterTypeProperty is null) return null;

                    var paramType = parameterTypeProperty.GetValue(parameter, null) as Type;
                    if (paramType is null) return null;

                    if (parameterNameProperty is null)
                    {
                        parameterNameProperty = parameterDescriptorType.GetProperty("ParameterName", DefaultBindingFlags);
                    }

                    if (parameterNameProperty is null) return null;

                    var paramName = parameterNameProperty.GetValue(parameter, null) as string;
                    if (paramName is null) return null;

                    strBuilder.Append(paramType).Append(" ").Append(paramName).Append(", ");
                }

                // Strips the ", " left after the last parameter.
                if (strBuilder.Length > 2) strBuilder.Remove(strBuilder.Length - 2, 2);

                return strBuilder.ToString();
            }
            catch (Exception ex)
            {
                // Exceptions from the invoked GetParameters arrive wrapped in
                // TargetInvocationException. An inner AttackBlockedException is logged only at
                // trace level, while every other error is logged as a warning; both return null.
                if (ex is TargetInvocationException tie)
                {
                    if (tie.InnerException is LanlaTra.Product.Protect.AttackBlockedException)
                    {
                        Logger.Trace($"Coverage - CSRF Error: {tie}");
                        return null;
                    }
                }
                Logger.Warn(ex, "Error while getting parameters.");
            }
            return null;
        }
    }
}
