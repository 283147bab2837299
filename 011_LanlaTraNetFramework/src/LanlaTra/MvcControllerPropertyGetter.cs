/*
 * Reads MVC controller, route and action details from context objects through reflection alone, so
 * it binds to whatever MVC types the host application loads. Init must run first with a sample
 * context. It walks context, RouteData, Route and Url, caches each PropertyInfo, and returns false
 * if any link is missing or null. GetControllerType and GetRoute then reuse those cached
 * properties on later contexts. GetParameters is static and independent: it resolves an action
 * descriptor by name and formats its parameter list, returning null on any lookup failure.
 */
using DalteNo.Utilities;
using System;
using System.Reflection;
using System.Text;

namespace LanlaTra
{
    // Helper class for getting routing info from the AuthorizationContext.
    // This needs to get class members by reflection because the MVC assemblies used in compiling this may differ from the assemblies
    // for the applications to which it is deployed.
    internal class MvcControllerPropertyGetter
    {
        /// <summary>
        /// Cached by Init from the runtime types of the first context's values and reused for every
        /// later context; each stays null until Init reaches its step.
        /// </summary>
        private PropertyInfo _controllerField;
        private PropertyInfo _routeDataField;
        private PropertyInfo _routeField;
        private PropertyInfo _urlField;
        private PropertyInfo _httpContextField;

        // Get the fields.
        public bool Init(object controllerContext)
        {
            try
            {
                // Non-public members are included so that properties which are internal in a given
                // MVC build still resolve.
                _controllerField = controllerContext.GetType().GetProperty("Controller", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_controllerField == null)
                {
                    return false;
                }

                _routeDataField = controllerContext.GetType().GetProperty("RouteData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_routeDataField == null)
                {
                    return false;
                }

                // Route and Url are looked up on the runtime types of the values found here, so
                // Init needs a context whose RouteData and Route are already non-null.
                var tempRouteData = _routeDataField.GetValue(controllerContext, null);
                if (tempRouteData == null)
                {
                    return false;
                }

                _routeField = tempRouteData.GetType().GetProperty("Route", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_routeField == null)
                {
                    return false;
                }

                var tempRoute = _routeField.GetValue(tempRouteData, null);
                if (tempRoute == null)
                {
                    return false;
                }

                _urlField = tempRoute.GetType().GetProperty("Url", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_urlField == null)
                {
                    return false;
                }

                _httpContextField = controllerContext.GetType().GetProperty("HttpContext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_httpContextField == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Any reflection failure returns false, and properties cached before the failure
                // stay assigned.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires a successful Init, since _controllerField is used without a check. Returns the
        /// controller's full type name, or null when the context has no controller.
        /// </summary>
        public string GetControllerType(object controllerContext)
        {
            var controller = _controllerField.GetValue(controllerContext, null);
            return controller?.GetType().ToString();
        }

        public string GetRoute(object controllerContext)
        {
            var routeData = _routeDataField.GetValue(controllerContext, null);
            if (routeData != null)
            {
                var route = _routeField.GetValue(routeData, null);
                if (route != null)
                {
                    // Returns the route URL template lowercased, so "{Controller}/{Action}"
                    // becomes "{controller}/{action}"; null when route data, route or URL is
                    // missing or empty.
                    if (_urlField.GetValue(route, null) is string routeUrlString && !string.IsNullOrEmpty(routeUrlString))
                    {
                        return routeUrlString.ToLower();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Works without Init because it uses none of the cached properties. It finds the action
        /// descriptor by name, reads its parameter descriptors and joins them as "Type name" pairs;
        /// any missing step returns null instead of a partial list.
        /// </summary>
        public static string GetParameters(object controllerContext, object controllerDescriptor, string actionName)
        {
            try
            {
                // GetMethod by name alone throws if FindAction is overloaded; the catch below
                // turns that into a logged warning and null.
                MethodInfo findAction = controllerDescriptor.GetType().GetMethod("FindAction");
                if (findAction == null)
                {
                    return null;
                }

                var parameters = new object [] { controllerContext, actionName };
                object actionDescriptor = findAction.Invoke(controllerDescriptor, parameters);
                if (actionDescriptor == null)
                {
                    return null;
                }

                MethodInfo getParameters = actionDescriptor.GetType().GetMethod("GetParameters");
                if (getParameters == null)
                {
                    return null;
                }

                var parameterDescriptors = getParameters.Invoke(actionDescriptor, null);
                if (parameterDescriptors == null)
                {
                    return null;
                }

                var parametersString = new StringBuilder();

                Type parameterDescriptor = null;
                PropertyInfo parameterType = null;
                PropertyInfo parameterName = null;

                // The descriptor type and its two properties are resolved from the first element
                // and reused, so every element is assumed to share that type.
                foreach (var pdo in (Array)parameterDescriptors)
                {
                    if (parameterDescriptor == null)
                        parameterDescriptor = pdo.GetType();

                    if (parameterType == null)
                    {
                        parameterType = parameterDescriptor.GetProperty("ParameterType",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }

                    if (parameterType == null)
                    {
                        return null;
                    }

                    var t = parameterType.GetValue(pdo, null) as Type;
                    if (t == null)
                    {
                        return null;
                    }

                    if (parameterName == null)
                    {
                        parameterName = parameterDescriptor.GetProperty("ParameterName",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }

                    if (parameterName == null)
                    {
                        return null;
                    }

                    var n = parameterName.GetValue(pdo, null) as string;
                    if (n == null)
                    {
                        return null;
                    }

                    // For parameters int id and string q this builds "System.Int32
                    // id,System.String q," before the trailing comma is trimmed.
                    parametersString.Append(t).Append(" ").Append(n).Append(",");
                }

                // An action with no parameters leaves the builder empty and yields an empty
                // string, not null; otherwise this drops the final comma.
                if (parametersString.Length > 1)
                {
                    parametersString.Remove(parametersString.Length - 1, 1);
                }

                return parametersString.ToString();
            }
            catch (Exception ex)
            {
                Logging.Log(LoggingLevel.Warn, () => $"Coverage - {nameof(MvcControllerPropertyGetter)}.{nameof(GetParameters)}: Error: {ex}");
            }

            return null;
        }
    }
}
