/*
 * Reads the action name, controller type, route template, HTTP configuration and parameter list
 * from an ASP.NET Web API action context using reflection only, so callers pass it as a plain
 * object. Init must succeed first: it walks a sample context, resolves every PropertyInfo the
 * getters need and stores them in fields. The getters then reuse those cached properties on each
 * new context. The action-name property is also cached per concrete descriptor type, because
 * descriptors of different types can appear at run time.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using DalteNo.Logs;
using NLog;

namespace LanlaTraNetFramework.Sensors
{
    public class WebApiControllerPropertyGetter
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WebApiControllerPropertyGetter));
        private PropertyInfo _actionDescriptorField;
        /// <summary>
        /// Maps each runtime action-descriptor type to its ActionName property; GetAction adds
        /// entries lazily, and the concurrent dictionary allows that from simultaneous calls.
        /// </summary>
        private ConcurrentDictionary<Type, PropertyInfo> _actionNameFieldCache;
        private PropertyInfo _controllerContextField;
        private PropertyInfo _controllerField;
        private PropertyInfo _routeDataField;
        private PropertyInfo _routeField;
        private PropertyInfo _routeTemplateField;
        private PropertyInfo _apiControllerConfigurationField;
        /// <summary>
        /// Base type that GetHttpConfiguration requires the controller to derive from before it
        /// reads Configuration.
        /// </summary>
        private Type _apiControllerType;
        /// <summary>
        /// Instance members of both public and non-public visibility, so internal properties on the
        /// Web API types are found too.
        /// </summary>
        private const BindingFlags DefaultBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Returns false at the first missing member or null value, and true only when the whole
        /// chain resolves. Fields are written only after every lookup succeeds, so a failed call
        /// leaves earlier state untouched. Exceptions are logged at trace level and turned into
        /// false.
        /// </summary>
        public bool Init(object actionContext)
        {
            try
            {
                var actionDescriptorField = actionContext.GetType()
                    .GetProperty("ActionDescriptor", DefaultBindingFlags);
                // Every path in this body returns, so the loop runs at most once and acts as a
                // non-null check on the ActionDescriptor property.
                while (actionDescriptorField != null)
                {
                    var actionDescriptor = actionDescriptorField.GetValue(actionContext, null);
                    if (actionDescriptor == null)
                    {
                        return false;
                    }

                    var actionField = actionDescriptor.GetType()
                        .GetProperty("ActionName", DefaultBindingFlags);
                    if (actionField == null)
                    {
                        return false;
                    }

                    var controllerContextField = actionContext.GetType()
                        .GetProperty("ControllerContext", DefaultBindingFlags);
                    if (controllerContextField == null)
                    {
                        return false;
                    }

                    var controllerContext = controllerContextField.GetValue(actionContext, null);
                    if (controllerContext == null)
                    {
                        return false;
                    }

                    var controllerField = controllerContext.GetType()
                        .GetProperty("Controller", DefaultBindingFlags);
                    if (controllerField == null)
                    {
                        return false;
                    }

                    var routeDataField = controllerContext.GetType()
                        .GetProperty("RouteData", DefaultBindingFlags);
                    if (routeDataField == null)
                    {
                        return false;
                    }

                    // The route interfaces and ApiController are loaded from the assembly that
                    // defines the controller context type, so they match the Web API version
                    // actually loaded.
                    var httpAssembly = controllerContext.GetType().Assembly;
                    var routeDataType = httpAssembly.GetType("System.Web.Http.Routing.IHttpRouteData");
                    if (routeDataType == null)
                    {
                        return false;
                    }

                    var routeType = httpAssembly.GetType("System.Web.Http.Routing.IHttpRoute");
                    if (routeType == null)
                    {
                        return false;
                    }

                    // Route and RouteTemplate are taken from the interfaces rather than concrete
                    // classes, so the cached properties apply to any implementation of the route
                    // data and route.
                    var routeField = routeDataType.GetProperty("Route", DefaultBindingFlags);
                    if (routeField == null)
                    {
                        return false;
                    }

                    var routeTemplateField = routeType.GetProperty("RouteTemplate", DefaultBindingFlags);
                    if (routeTemplateField == null)
                    {
                        return false;
                    }
                    var apiControllerType = httpAssembly.GetType("System.Web.Http.ApiController");
                    if (apiControllerType == null)
                    {
                        return false;
                    }

                    var apiControllerConfigurationField = apiControllerType.GetProperty("Configuration",
                        DefaultBindingFlags);
                    if (apiControllerConfigurationField == null)
                    {
                        return false;
                    }
                    _actionDescriptorField = actionDescriptorField;
                    _actionNameFieldCache = new ConcurrentDictionary<Type, PropertyInfo>();
                    // Seeds the cache with the sample descriptor's type, so GetAction needs no
                    // lookup for contexts of that same type.
                    _actionNameFieldCache.TryAdd(actionDescriptor.GetType(), actionField);
                    _controllerContextField = controllerContextField;
                    _controllerField = controllerField;
                    _routeDataField = routeDataField;
                    _routeField = routeField;
                    _routeTemplateField = routeTemplateField;
                    _apiControllerType = apiControllerType;
                    _apiControllerConfigurationField = apiControllerConfigurationField;
                    return true;
                }
            }
            catch(Exception ex)
            {
                Logger.Trace(() => $"{nameof(Init)}: Error initializing - {ex}");
                return false;
            }
            // Reached only when the context type has no ActionDescriptor property, because the
            // loop is then skipped.
            return false;
        }

        /// <summary>
        /// Returns an empty string for a null context or descriptor, or when the descriptor type
        /// lacks ActionName. It returns null when the property value is not a string.
        /// </summary>
        public string GetAction(object actionContext)
        {
            if (actionContext == null)
            {
                return string.Empty;
            }
            var actionDescriptor = _actionDescriptorField.GetValue(actionContext, null);
            if (actionDescriptor == null)
            {
                return string.Empty;
            }

            var descriptorType = actionDescriptor.GetType();
            // On a miss, for example a descriptor subtype unseen during Init, ActionName is looked
            // up on that type and cached for later calls.
            if (!_actionNameFieldCache.TryGetValue(descriptorType, out PropertyInfo actionProperty))
            {
                actionProperty = descriptorType.GetProperty("ActionName", DefaultBindingFlags);
                if (actionProperty == null)
                {
                    return string.Empty;
                }

                // If a concurrent call already added this type, TryAdd leaves the existing entry,
                // and both entries describe the same property.
                _actionNameFieldCache.TryAdd(descriptorType, actionProperty);
            }

            return actionProperty.GetValue(actionDescriptor, null) as string;
        }

        /// <summary>
        /// A null context or controller context yields an empty string, but a null controller
        /// yields null through the null-conditional operator.
        /// </summary>
        public string GetControllerType(object actionContext)
        {
            if (actionContext == null)
            {
                return string.Empty;
            }
            var controllerContext = _controllerContextField.GetValue(actionContext, null);
            if (controllerContext == null)
            {
                return string.Empty;
            }

            var controller = _controllerField.GetValue(controllerContext, null);
            // Type.ToString gives the namespace-qualified type name.
            return controller?.GetType().ToString();
        }

        /// <summary>
        /// Returns null for any missing link in the chain, or when the controller is not a Web API
        /// controller.
        /// </summary>
        public object GetHttpConfiguration(object actionContext)
        {
            if (actionContext == null)
            {
                return null;
            }
            var controllerContext = _controllerContextField.GetValue(actionContext, null);
            if (controllerContext == null)
            {
                return null;
            }

            var apiController = _controllerField.GetValue(controllerContext, null);
            if (apiController == null)
            {
                return null;
            }

            // IsSubclassOf requires strict derivation, so an object whose type is exactly
            // ApiController is rejected; real controllers are always subclasses.
            if (!apiController.GetType().IsSubclassOf(_apiControllerType))
            {
                return null;
            }

            return _apiControllerConfigurationField.GetValue(apiController, null);
        }

        /// <summary>
        /// Follows context, then controller context, then route data, then route, and returns the
        /// template string. It yields an empty string at the first null along that chain.
        /// </summary>
        public string GetRoute(object actionContext)
        {
            if (actionContext == null)
            {
                return string.Empty;
            }
            var controllerContext = _controllerContextField.GetValue(actionContext, null);
            if (controllerContext == null)
            {
                return string.Empty;
            }

            var routeData = _routeDataField.GetValue(controllerContext, null);
            if (routeData == null)
            {
                return string.Empty;
            }

            var route = _routeField.GetValue(routeData, null);
            if (route == null)
            {
                return string.Empty;
            }

            return _routeTemplateField.GetValue(route, null) as string;
        }

        /// <summary>
        /// Builds a list such as "System.Int32 id, System.String name". A null context or
        /// descriptor yields an empty string. A missing member, a null parameter type or name, or
        /// any exception yields null, and exceptions are logged as warnings.
        /// </summary>
        public string GetParameters(object actionContext)
        {
            try
            {
                if (actionContext == null)
                {
                    return string.Empty;
                }
                var actionDescriptor = _actionDescriptorField.GetValue(actionContext, null);
                if (actionDescriptor == null)
                {
                    return string.Empty;
                }

                // GetMethod with only a name searches public members and throws
                // AmbiguousMatchException if overloads exist; the catch below handles that.
                var method = actionDescriptor.GetType().GetMethod("GetParameters");
                if (method == null)
                {
                    return null;
                }

                var parameters = method.Invoke(actionDescriptor, null);
                if (parameters == null)
                {
                    return null;
                }
                var sb = new StringBuilder();
                Type parameterType = null;
                PropertyInfo parameterTypeProperty = null;
                PropertyInfo parameterNameProperty = null;
                // The cast throws if the result is not an ICollection, which the catch turns into
                // null. The ParameterType and ParameterName properties are resolved once from the
                // first element's type and reused for every later element.
                foreach (var parameter in (ICollection)parameters)
                {
                    if (parameterType == null)
                    {
                        parameterType = parameter.GetType();
                    }
                    if (parameterTypeProperty == null)
                    {
                        parameterTypeProperty = parameterType.GetProperty("ParameterType", DefaultBindingFlags);
                    }
                    if (parameterTypeProperty == null)
                    {
                        return null;
                    }
                    var parameterTypeValue = parameterTypeProperty.GetValue(parameter, null) as Type;
                    if (parameterTypeValue == null)
                    {
                        return null;
                    }
                    if (parameterNameProperty == null)
                    {
                        parameterNameProperty = parameterType.GetProperty("ParameterName", DefaultBindingFlags);
                    }
                    if (parameterNameProperty == null)
                    {
                        return null;
                    }
                    var parameterNameValue = parameterNameProperty.GetValue(parameter, null) as string;
                    if (parameterNameValue == null)
                    {
                        return null;
                    }
                    // Appending a Type writes its ToString form, so an int parameter named id adds
                    // "System.Int32 id, ".
                    sb.Append(parameterTypeValue).Append(" ").Append(parameterNameValue).Append(", ");
                }

                // Strips the trailing separator: "System.Int32 id, " becomes "System.Int32 id". An
                // empty collection leaves the builder empty, so the method returns an empty
                // string.
                if (sb.Length > 2)
                {
                    sb.Remove(sb.Length - 2, 2);
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                Logger.Warn(() => $"Coverage - {nameof(GetParameters)} - Error: {ex}");
                return null;
            }
        }
    }
}
