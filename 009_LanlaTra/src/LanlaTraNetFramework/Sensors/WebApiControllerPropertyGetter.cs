/*
 * Reads the action name, controller type, route template and parameter list from ASP.NET Web API
 * action contexts using only reflection on their runtime types. Init takes one sample context,
 * resolves the chain of PropertyInfo objects from it and caches them in the fields. The getters
 * then walk that chain: action context to ActionDescriptor or ControllerContext, then Controller
 * or RouteData, then Route, then RouteTemplate. Init must have returned true before the getters
 * are used, because they rely on those cached fields.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using DalteNo.Logs;

namespace LanlaTraNetFramework.Sensors
{
    internal class WebApiControllerPropertyGetter
    {
        /// <summary>
        /// Cached property chain. It stays null until Init succeeds, and every field is assigned
        /// together.
        /// </summary>
        private PropertyInfo httpActionDescriptorProperty;
        private PropertyInfo actionDescriptorActionNameProperty;
        private PropertyInfo httpActionControllerContextProperty;
        private PropertyInfo httpControllerContextControllerProperty;
        private PropertyInfo httpControllerContextRouteDataProperty;
        private PropertyInfo httpRouteDataRouteProperty;
        private PropertyInfo httpRouteRouteTemplateProperty;

        /// <summary>
        /// Any missing property or type returns false. Exceptions, such as a null ActionDescriptor
        /// value making GetType throw, are logged verbosely and also give false.
        /// </summary>
        internal bool Init(object actionContext)
        {
            try
            {
                var actionDescriptorProperty = actionContext.GetType().GetProperty("ActionDescriptor",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (actionDescriptorProperty == null)
                    return false;

                // ActionName is looked up on the runtime type of the sample's descriptor. Later
                // contexts are assumed to use that same type.
                var actionNameProperty = actionDescriptorProperty.GetValue(actionContext, null).GetType().GetProperty("ActionName",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (actionNameProperty == null)
                    return false;

                var controllerContextProperty = actionContext.GetType().GetProperty("ControllerContext",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (controllerContextProperty == null)
                    return false;
                var controllerContext = controllerContextProperty.GetValue(actionContext, null);
                // IHttpRouteData and IHttpRoute are resolved by name from the assembly that
                // defines the controller context type.
                var assemblyForASP = controllerContext.GetType().Assembly;

                var controllerProperty = controllerContext.GetType().GetProperty("Controller",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (controllerProperty == null)
                    return false;
                var routeDataProperty = controllerContext.GetType().GetProperty("RouteData",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (routeDataProperty == null)
                    return false;
                var iHttpRouteDataType = assemblyForASP.GetType("System.Web.Http.Routing.IHttpRouteData");
                if (iHttpRouteDataType == null)
                    return false;
                var iHttpRouteType = assemblyForASP.GetType("System.Web.Http.Routing.IHttpRoute");
                if (iHttpRouteType == null)
                    return false;
                // Route and RouteTemplate are taken from the interfaces, so the cached
                // PropertyInfo works on any object that implements them.
                var routeProperty = iHttpRouteDataType.GetProperty("Route",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (routeProperty == null)
                    return false;
                var templateProperty = iHttpRouteType.GetProperty("RouteTemplate",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (templateProperty == null)
                    return false;

                // The fields are assigned only after every lookup has succeeded, so a failed Init
                // leaves earlier values as they were.
                httpActionDescriptorProperty = actionDescriptorProperty;
                actionDescriptorActionNameProperty = actionNameProperty;
                httpActionControllerContextProperty = controllerContextProperty;
                httpControllerContextControllerProperty = controllerProperty;
                httpControllerContextRouteDataProperty = routeDataProperty;
                httpRouteDataRouteProperty = routeProperty;
                httpRouteRouteTemplateProperty = templateProperty;
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogVerbose(() => $"{nameof(WebApiControllerPropertyGetter)}.{nameof(WebApiControllerPropertyGetter.Init)}: Error initializing - {ex}");
                return false;
            }
        }

        /// <summary>
        /// Gives "" for a null context or descriptor, and null if ActionName is not a string.
        /// </summary>
        internal string GetActionName(object actionContext)
        {
            if (actionContext == null)
                return string.Empty;
            var httpActionDescriptor = httpActionDescriptorProperty.GetValue(actionContext, null);
            if (httpActionDescriptor == null)
                return string.Empty;

            var actionName = actionDescriptorActionNameProperty.GetValue(httpActionDescriptor, null) as string;
            return actionName;
        }

        /// <summary>
        /// Gives "" when the context or controller context is null, but null when the controller
        /// itself is null.
        /// </summary>
        internal string GetControllerType(object actionContext)
        {
            if (actionContext == null)
                return string.Empty;
            var controllerContext = httpActionControllerContextProperty.GetValue(actionContext, null);
            if (controllerContext == null)
                return string.Empty;

            var controllerObject = httpControllerContextControllerProperty.GetValue(controllerContext, null);
            if (controllerObject == null)
                return null;
            var type = controllerObject.GetType();
            if (type == null)
                return null;

            // Type.ToString gives the full type name, such as
            // "MyApp.Controllers.ValuesController".
            return type.ToString();
        }

        /// <summary>
        /// Any null link along context, controller context, route data and route gives "". A
        /// template that is not a string gives null.
        /// </summary>
        internal string GetRouteTemplate(object actionContext)
        {
            if (actionContext == null)
                return string.Empty;
            var controllerContext = httpActionControllerContextProperty.GetValue(actionContext, null);
            if (controllerContext == null)
                return string.Empty;

            var routeData = httpControllerContextRouteDataProperty.GetValue(controllerContext, null);
            if (routeData == null)
                return string.Empty;
            var route = httpRouteDataRouteProperty.GetValue(routeData, null);
            if (route == null)
                return string.Empty;

            return httpRouteRouteTemplateProperty.GetValue(route, null) as string;
        }

        /// <summary>
        /// Produces a list of parameters written as type and name, such as "System.Int32 id,
        /// System.String name". It gives null when any step fails, and it catches exceptions
        /// itself, unlike the other getters.
        /// </summary>
        public string GetParameters(object actionContext)
        {
            try
            {
                if (actionContext == null)
                    return string.Empty;

                var httpActionDescriptor = httpActionDescriptorProperty.GetValue(actionContext, null);
                if (httpActionDescriptor == null)
                    return string.Empty;

                // GetParameters is looked up as a public instance method on the descriptor's
                // runtime type on each call.
                var getParameters = httpActionDescriptor.GetType().GetMethod("GetParameters");
                if (getParameters == null)
                    return null;
                var httpParameterDescriptorCollection = getParameters.Invoke(httpActionDescriptor, null);
                if (httpParameterDescriptorCollection == null)
                    return null;

                var parameters = new StringBuilder();
                Type httpParameterDescriptorType = null;
                PropertyInfo parameterTypeProperty = null, parameterNameProperty = null;

                foreach (var httpParameterDescriptor in (ICollection)httpParameterDescriptorCollection)
                {
                    // The descriptor type and its two properties come from the first element and
                    // are reused for every later element.
                    if (httpParameterDescriptorType == null)
                        httpParameterDescriptorType = httpParameterDescriptor.GetType();
                    if (parameterTypeProperty == null)
                        parameterTypeProperty = httpParameterDescriptorType.GetProperty("ParameterType",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // A missing property or a null type or name on any parameter discards the
                    // whole result and returns null.
                    if (parameterTypeProperty == null)
                        return null;
                    var parameterType = parameterTypeProperty.GetValue(httpParameterDescriptor, null) as Type;
                    if (parameterType == null)
                        return null;

                    if (parameterNameProperty == null)
                        parameterNameProperty = httpParameterDescriptorType.GetProperty("ParameterName",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (parameterNameProperty == null)
                        return null;
                    var parameterName = parameterNameProperty.GetValue(httpParameterDescriptor, null) as string;
                    if (parameterName == null)
                        return null;

                    // Appending a Type writes its ToString form, so an int parameter named id adds
                    // "System.Int32 id, ".
                    parameters.Append(parameterType).Append(" ").Append(parameterName).Append(", ");
                }
                // Removes the trailing ", ". An action with no parameters leaves the builder empty
                // and returns "".
                if (parameters.Length > 2)
                    parameters.Remove(parameters.Length - 2, 2);

                return parameters.ToString();
            }
            catch (Exception ex)
            {
                // The exception is logged as a warning, and the method then falls through to
                // return null.
                Logging.LogWarning(() => $"Coverage - {nameof(WebApiControllerPropertyGetter)}.{nameof(WebApiControllerPropertyGetter.GetParameters)} - Error: {ex}");
            }
            return null;
        }
    }
}
