/*
 * Reads an action's name, controller type, route template and parameter list out of a Web API
 * action context handed over as a plain object, using reflection only. Initialize must run first
 * with a sample context: it looks up every needed property once and caches the PropertyInfo
 * handles in fields. The getters then read through those handles for each later context. Route
 * data is reached through the IHttpRouteData and IHttpRoute interfaces found in the controller
 * context's own assembly. A missing link in a chain comes back as an empty string or null, and
 * only Initialize and GetParameters catch exceptions.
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
        /// These stay null until Initialize succeeds, and the getters dereference them without a
        /// check. A getter given a non-null context before a successful Initialize therefore throws
        /// NullReferenceException.
        /// </summary>
        private PropertyInfo _actionDescriptorProp;
        private PropertyInfo _actionNameProp;
        private PropertyInfo _controllerContextProp;
        private PropertyInfo _controllerDescriptorProp;

        // Route link => _controllerContex.RouteData
        private PropertyInfo _routeDataProp;

        // Route link => _controllerContex.RouteData.Route
        private PropertyInfo _routeProp;

        // Route link => _controllerContex.RouteData.Route.RouteTemplate
        private PropertyInfo _routeTemplateProp;

        /// <summary>
        /// Each property is found on the runtime type of the sample context or of an object reached
        /// from it, so later contexts must be instances of those types for GetValue to work. The
        /// sample needs non-null values along the way: a null ActionDescriptor or ControllerContext
        /// makes GetType throw, and the catch turns that into false.
        /// </summary>
        internal bool Initialize(object actionContext)
        {
            try
            {
                var actionDescriptorProp =
                    actionContext.GetType().GetProperty("ActionDescriptor",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (actionDescriptorProp is null)
                {
                    return false;
                }

                var actionNameProp = actionDescriptorProp.GetValue(actionContext)
                    .GetType()
                    .GetProperty("ActionName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (actionNameProp is null)
                {
                    return false;
                }

                var controllerContextProp =
                    actionContext.GetType().GetProperty("ControllerContext",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (controllerContextProp is null)
                {
                    return false;
                }

                var controllerContext = controllerContextProp.GetValue(actionContext);
                var controllerContextType = controllerContext.GetType();
                var controllerContextAssembly = controllerContextType.Assembly;

                // The Controller property is what gets cached in _controllerDescriptorProp, and
                // GetControllerTypeName reads the controller instance through it.
                var controllerProp = controllerContext.GetType()
                    .GetProperty("Controller", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (controllerProp is null)
                {
                    return false;
                }

                var routeDataProp = controllerContext.GetType()
                    .GetProperty("RouteData", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (routeDataProp is null)
                {
                    return false;
                }

                // Route and RouteTemplate are taken from interface types rather than from the
                // concrete route data, so the cached handles work for any class that implements
                // those interfaces.
                var httpRouteDataType = controllerContextAssembly.GetType("System.Web.Http.Routing.IHttpRouteData");
                if (httpRouteDataType is null)
                {
                    return false;
                }

                var routeType = controllerContextAssembly.GetType("System.Web.Http.Routing.IHttpRoute");
                if (routeType is null)
                {
                    return false;
                }

                var routeProp = httpRouteDataType.GetProperty("Route",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (routeProp is null)
                {
                    return false;
                }

                var routeTemplateProp = routeType.GetProperty("RouteTemplate",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (routeTemplateProp is null)
                {
                    return false;
                }

                // The fields are assigned together only after every lookup succeeded, so a failed
                // call never leaves a mix of old and new handles.
                _actionDescriptorProp = actionDescriptorProp;
                _actionNameProp = actionNameProp;
                _controllerContextProp = controllerContextProp;
                _controllerDescriptorProp = controllerProp;

                _routeDataProp = routeDataProp;
                _routeProp = routeProp;
                _routeTemplateProp = routeTemplateProp;
            }
            catch (Exception ex)
            {
                // Any reflection failure is logged at verbose level and reported as false, the
                // same as a missing member.
                Logging.LogVerbose(() =>
                    $"{nameof(WebApiControllerPropertyGetter)}.Init: Error initializing - {ex}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty string for a null context or descriptor and null when ActionName is not
        /// a string. Reflection errors propagate to the caller.
        /// </summary>
        internal string GetActionName(object actionContext)
        {
            if (actionContext is null)
            {
                return string.Empty;
            }

            var actionDescriptor = _actionDescriptorProp.GetValue(actionContext);
            if (actionDescriptor is null)
            {
                return string.Empty;
            }

            var value = _actionNameProp.GetValue(actionDescriptor);
            return value as string;
        }

        internal string GetControllerTypeName(object actionContext)
        {
            if (actionContext is null)
            {
                return string.Empty;
            }

            var controllerContext = _controllerContextProp.GetValue(actionContext);
            if (controllerContext is null)
            {
                return string.Empty;
            }

            var controllerObj = _controllerDescriptorProp.GetValue(controllerContext);
            // Unlike the earlier checks, a missing controller gives null rather than an empty
            // string.
            if (controllerObj is null)
            {
                return null;
            }

            // Type.ToString gives the namespace-qualified name, e.g.
            // "Shop.Controllers.OrdersController".
            var controllerType = controllerObj.GetType();
            return controllerType?.ToString();
        }

        /// <summary>
        /// Walks context, controller context, RouteData, Route and RouteTemplate in turn. It
        /// returns an empty string at the first null link and null if the template is not a string.
        /// </summary>
        internal string GetRouteTemplate(object actionContext)
        {
            if (actionContext is null)
            {
                return string.Empty;
            }

            var controllerContext = _controllerContextProp.GetValue(actionContext);
            if (controllerContext is null)
            {
                return string.Empty;
            }

            var routeData = _routeDataProp.GetValue(controllerContext);
            if (routeData is null)
            {
                return string.Empty;
            }

            var route = _routeProp.GetValue(routeData);
            if (route is null)
            {
                return string.Empty;
            }

            var templateObj = _routeTemplateProp.GetValue(route);
            return templateObj as string;
        }

        /// <summary>
        /// Invokes the descriptor's public GetParameters method and formats its items as "type
        /// name" pairs: parameters int id and string q become "System.Int32 id, System.String q".
        /// An empty collection gives an empty string. Any item without a Type-valued ParameterType
        /// or a string ParameterName makes the whole result null. Exceptions, including a result
        /// that is not an ICollection, are logged as warnings and give null.
        /// </summary>
        public string GetParameters(object actionContext)
        {
            try
            {
                if (actionContext is null)
                {
                    return string.Empty;
                }

                var actionDescriptor = _actionDescriptorProp.GetValue(actionContext);
                if (actionDescriptor is null)
                {
                    return string.Empty;
                }

                var getParametersMethod = actionDescriptor.GetType().GetMethod("GetParameters");
                if (getParametersMethod is null)
                {
                    return null;
                }

                var parameters = getParametersMethod.Invoke(actionDescriptor, null);
                if (parameters is null)
                {
                    return null;
                }

                var sb = new StringBuilder();
                Type param_type = null;
                PropertyInfo param_type_prop = null;
                PropertyInfo param_name_prop = null;
                // The item type and its two properties are resolved from the first element and
                // reused for the rest, on the assumption that every element has the same type.
                foreach (var param in (ICollection)parameters)
                {
                    if (param_type is null)
                    {
                        param_type = param.GetType();
                    }

                    if (param_type_prop is null)
                    {
                        param_type_prop = param_type.GetProperty("ParameterType",
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    }

                    if (param_type_prop is null)
                    {
                        return null;
                    }

                    if (!(param_type_prop.GetValue(param) is Type paramType))
                    {
                        return null;
                    }

                    if (param_name_prop is null)
                    {
                        param_name_prop = param_type.GetProperty("ParameterName",
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    }

                    if (param_name_prop is null)
                    {
                        return null;
                    }

                    if (!(param_name_prop.GetValue(param) is string parameter_name))
                    {
                        return null;
                    }

                    sb.Append(paramType).Append(" ").Append(parameter_name).Append(", ");
                }

                // Each item adds a trailing ", ", so this is true whenever at least one parameter
                // was appended, and only the last separator is stripped.
                if (sb.Length > 2)
                {
                    // remove the last extra ", "
                    sb.Remove(sb.Length - 2, 2);
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() => $"Coverage - {nameof(WebApiControllerPropertyGetter)}.{nameof(GetParameters)} - Error: {ex}");
            }

            return null;
        }
    }
}
