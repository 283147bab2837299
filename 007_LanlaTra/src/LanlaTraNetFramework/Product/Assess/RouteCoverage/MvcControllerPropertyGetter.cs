/*
 * Reads action names, controller types, route templates and parameter lists from ASP.NET MVC
 * objects through reflection alone, so no compile-time reference to System.Web.Mvc is needed.
 * Every PropertyInfo and MethodInfo it uses is resolved once by MvcControllerPropertyGetterFactory
 * and passed in, and the getter only invokes them. GetControllerType and GetRoute take a
 * controller context, while GetActionName and GetParameters take an action descriptor. The
 * action-name cache is a ConcurrentDictionary, so several request threads can share one instance.
 */
using DalteNo.Logs;
using LanlaTra.Product.Protect;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
namespace LanlaTraNetFramework.Product.Assess.RouteCoverage
{
    public class MvcControllerPropertyGetter
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MvcControllerPropertyGetter");
        public const BindingFlags DefaultBindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly PropertyInfo _controllerProperty;
        private readonly PropertyInfo _routeDataProperty;
        private readonly PropertyInfo _routeProperty;
        private readonly Type _defaultRouteType;
        private readonly PropertyInfo _defaultRouteUrlProperty;
        private readonly MethodInfo _getParametersMethod;
        /// <summary>
        /// Maps a descriptor type to the property that holds its action MethodInfo. The factory
        /// seeds it with ReflectedActionDescriptor.MethodInfo, and GetActionName adds entries as it
        /// meets other descriptor types.
        /// </summary>
        private readonly ConcurrentDictionary<Type, PropertyInfo> _actionNameFieldCache;
        public MvcControllerPropertyGetter(
            PropertyInfo controllerProperty,
            PropertyInfo routeDataProperty,
            PropertyInfo routeProperty,
            Type defaultRouteType,
            PropertyInfo defaultRouteUrlProperty,
            MethodInfo getParametersMethod,
            ConcurrentDictionary<Type, PropertyInfo> actionNameFieldCache)
        {
            _controllerProperty = controllerProperty;
            _routeDataProperty = routeDataProperty;
            _routeProperty = routeProperty;
            _defaultRouteType = defaultRouteType;
            _defaultRouteUrlProperty = defaultRouteUrlProperty;
            _getParametersMethod = getParametersMethod;
            _actionNameFieldCache = actionNameFieldCache;
        }

        /// <summary>
        /// Returns null for a null descriptor, an empty string when no method property is found or
        /// its value is not a MethodInfo, and otherwise the method's name, e.g. Index.
        /// </summary>
        public string GetActionName(object objActionDescriptor)
        {
            if (objActionDescriptor == null)
            {
                return null;
            }

            Type type = objActionDescriptor.GetType();
            MethodInfo methodInfo;
            if (_actionNameFieldCache.TryGetValue(type, out PropertyInfo fieldInfo))
            {
                methodInfo = fieldInfo.GetValue(objActionDescriptor) as MethodInfo;
            }
            else
            {
                // On a cache miss, MethodInfo is tried first, and TaskMethodInfo is tried only for
                // descriptor types that lack it.
                PropertyInfo propertyInfo = type.GetProperty("MethodInfo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (propertyInfo == null)
                {
                    propertyInfo = type.GetProperty("TaskMethodInfo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (propertyInfo == null)
                    {
                        return string.Empty;
                    }
                }

                // The entry is keyed by the property's declaring type, not the descriptor's
                // runtime type. A descriptor that only inherits the property therefore misses the
                // cache on every call and repeats this lookup, and TryAdd then leaves the existing
                // entry unchanged.
                _actionNameFieldCache.TryAdd(propertyInfo.DeclaringType ?? throw new InvalidOperationException(), propertyInfo);
                methodInfo = propertyInfo.GetValue(objActionDescriptor) as MethodInfo;
            }

            if (methodInfo != null)
            {
                return methodInfo.Name;
            }

            Logger.Debug(() => "GetActionName - methodInfo was null");
            return string.Empty;
        }

        /// <summary>
        /// Returns the full type name of the controller instance, e.g.
        /// MyApp.Controllers.HomeController, or null when the context or its controller is null.
        /// </summary>
        public string GetControllerType(object controllerContext)
        {
            if (controllerContext == null)
            {
                return null;
            }

            object controllerField = _controllerProperty.GetValue(controllerContext);
            if (controllerField == null)
            {
                return null;
            }

            return controllerField.GetType().ToString();
        }

        public string GetRoute(object controllerContext)
        {
            if (controllerContext == null)
            {
                return null;
            }

            object rd = _routeDataProperty.GetValue(controllerContext);
            // The body runs at most once: it breaks when RouteData has no route and otherwise
            // returns.
            while (rd != null)
            {
                object rf = _routeProperty.GetValue(rd);
                if (rf == null)
                {
                    break;
                }

                // Only the exact Route type yields its URL template. Any other route object,
                // including a subclass of Route, is reported by its own type name.
                if (rf.GetType() != _defaultRouteType)
                {
                    return rf.GetType().ToString();
                }

                string controllerName = _defaultRouteUrlProperty.GetValue(rf) as string;
                // A template such as {Controller}/{action} becomes {controller}/{action}, and a
                // null Url falls back to the text System.Web.Routing.Route.
                return controllerName?.ToLower() ?? _defaultRouteType.ToString();
            }

            return null;
        }

        public string GetParameters(object objActionDescriptor)
        {
            if (objActionDescriptor == null)
            {
                return null;
            }

            try
            {
                // A result that is not an array, or an empty array, yields null rather than an
                // empty string.
                if (!(_getParametersMethod.Invoke(objActionDescriptor, null) is Array objParameters) || objParameters.Length == 0)
                {
                    return null;
                }

                var sb = new StringBuilder();
                Type paramDescType = null;
                PropertyInfo propParameterType = null;
                PropertyInfo propParameterName = null;
                foreach (object param in objParameters)
                {
                    // The descriptor type and its two properties are taken from the first
                    // parameter and reused for the rest, so every element is read as if it had
                    // that first element's type.
                    if (paramDescType == null)
                    {
                        paramDescType = param.GetType();
                    }

                    if (propParameterType == null)
                    {
                        propParameterType = paramDescType.GetProperty("ParameterType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }

                    // Any missing property or wrongly typed value abandons the whole list and
                    // returns null, never a partial string.
                    if (propParameterType == null)
                    {
                        return null;
                    }

                    if (!(propParameterType.GetValue(param) is Type paramType))
                    {
                        return null;
                    }

                    if (propParameterName == null)
                    {
                        propParameterName = paramDescType.GetProperty("ParameterName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }

                    if (propParameterName == null)
                    {
                        return null;
                    }

                    if (!(propParameterName.GetValue(param) is string paramName))
                    {
                        return null;
                    }

                    // Appending the Type writes its full name, so parameters int id and string
                    // name build System.Int32 id, System.String name, with a trailing separator.
                    sb.Append(paramType).Append(" ").Append(paramName).Append(", ");
                }

                // Cuts the final comma and space, so the example above ends in System.String name.
                if (sb.Length > 2)
                {
                    sb.Remove(sb.Length - 2, 2);
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown inside GetParameters in
                // TargetInvocationException. A wrapped AttackBlockedException is logged only at
                // trace level, any other failure is logged as a warning, and both cases end in
                // null.
                if (ex is TargetInvocationException tie
                    && tie.InnerException is AttackBlockedException)
                {
                    Logger.Trace($"Coverage - CSRF Error: {tie}");
                }
                else
                {
                    Logger.Warn(ex, "Error while getting parameters.");
                }
            }
            return null;
        }
    }
}
