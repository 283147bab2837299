/*
 * Reads the action name, controller type, route template and parameter list of a Web API action
 * context through reflection. Init walks the object graph of one sample context and caches each
 * PropertyInfo it finds. The getters then reuse those cached accessors on later contexts, so Init
 * must have returned true before any getter is called. The getters return an empty string when an
 * early link in the chain is null, and GetParameters returns null when a parameter lookup fails or
 * throws.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using DalteNo.Utilities;

namespace LanlaTra.Sensors
{
    internal class WebApiControllerPropertyGetter
    {
        /// <summary>
        /// Property accessors that Init takes from the runtime types of the context it is given.
        /// They stay null until Init sets them and are then reused for every later context.
        /// </summary>
        private PropertyInfo _actionDescriptorField;
        private PropertyInfo _actionNameField;
        private PropertyInfo _controllerContextField;
        private PropertyInfo _controllerField;
        private PropertyInfo _routeDataField;
        private PropertyInfo _routeField;
        private PropertyInfo _routeTemplateField;

        /// <summary>
        /// Each lookup needs the value of the previous one to learn its type: actionContext to
        /// ActionDescriptor to ActionName, actionContext to ControllerContext to Controller, and
        /// ControllerContext to RouteData to Route to RouteTemplate. A null value along a chain
        /// throws when it is read, and the exception is logged and turned into false. Accessors
        /// assigned before the failure keep their values.
        /// </summary>
        internal bool Init(object actionContext)
        {
            try
            {
                _actionDescriptorField = actionContext.GetType().GetProperty("ActionDescriptor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var adField = _actionDescriptorField.GetValue(actionContext, null);
                _actionNameField = adField.GetType().GetProperty("ActionName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _controllerContextField = actionContext.GetType().GetProperty("ControllerContext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                var ccContext = _controllerContextField.GetValue(actionContext, null);
                _controllerField = ccContext.GetType().GetProperty("Controller", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _routeDataField = ccContext.GetType().GetProperty("RouteData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                var rData = _routeDataField.GetValue(ccContext, null);
                _routeField = rData.GetType().GetProperty("Route", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var route = _routeField.GetValue(rData, null);
                _routeTemplateField = route.GetType().GetProperty("RouteTemplate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogVerbose("Error initializing WebApiControllerPropertyGetter: " + ex);
                return false;
            }
        }

        internal string GetAction(object actionContext)
        {
            if (actionContext == null)
            {
                return string.Empty;
            }

            var adField = _actionDescriptorField.GetValue(actionContext, null);
            if (adField == null)
            {
                return string.Empty;
            }

            // The cast gives null, not an empty string, when ActionName is null or is not a
            // string.
            return _actionNameField.GetValue(adField, null) as string;
        }

        internal string GetControllerType(object actionContext)
        {
            if (actionContext == null)
            {
                return string.Empty;
            }

            var ccContext = _controllerContextField.GetValue(actionContext, null);

            if (ccContext == null)
            {
                return string.Empty;
            }

            // Gives the full runtime type name of the controller instance, so a controller of
            // class Shop.OrdersController yields "Shop.OrdersController". A null controller yields
            // null.
            return _controllerField.GetValue(ccContext, null)
                ?.GetType()?.ToString();
        }

        /// <summary>
        /// Follows ControllerContext, then RouteData, then Route, and returns an empty string at
        /// the first null before reading the template string.
        /// </summary>
        internal string GetRoute(object actionContext)
        {
            if (actionContext == null)
            {
                return string.Empty;
            }

            var ccContext = _controllerContextField.GetValue(actionContext, null);

            if (ccContext == null)
            {
                return string.Empty;
            }

            var rData = _routeDataField.GetValue(ccContext, null);

            if (rData == null)
            {
                return string.Empty;
            }

            var route = _routeField.GetValue(rData, null);
            if (route == null)
            {
                return string.Empty;
            }

            return _routeTemplateField.GetValue(route, null) as string;
        }

        public string GetParameters(object actionContext)
        {
            try
            {
                if (actionContext == null)
                {
                    return string.Empty;
                }

                var adField = _actionDescriptorField.GetValue(actionContext, null);
                if (adField == null)
                {
                    return string.Empty;
                }

                // The GetParameters method is looked up on the descriptor's runtime type on every
                // call, because Init does not resolve or cache it.
                var miParameters = adField.GetType().GetMethod("GetParameters");
                if (miParameters == null)
                {
                    return null;
                }

                var httpParameters = miParameters.Invoke(adField, null);
                if (httpParameters == null)
                {
                    return null;
                }

                var paramBuilder = new StringBuilder();
                Type paramType = null;
                PropertyInfo paramTypeField = null;
                PropertyInfo paramNameField = null;

                // The parameter type and its two accessors are resolved from the first element
                // only and then reused, so every element is read as if it shared that type.
                foreach (var param in (ICollection)httpParameters)
                {
                    if (paramType == null)
                    {
                        paramType = param.GetType();

                    }

                    if (paramTypeField == null)
                    {
                        paramTypeField = paramType.GetProperty("ParameterType", BindingFlags.Instance |  BindingFlags.Public | BindingFlags.NonPublic);
                    }

                    if (paramTypeField == null)
                    {
                        return null;
                    }

                    var typeOfParam = paramTypeField.GetValue(param, null) as Type;
                    if (typeOfParam == null)
                    {
                        return null;
                    }

                    if (paramNameField == null)
                    {
                        paramNameField = paramType.GetProperty("ParameterName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }

                    if (paramNameField == null)
                    {
                        return null;
                    }
                    var paramName = paramNameField.GetValue(param, null) as string;
                    if (paramName == null)
                    {
                        return null;
                    }

                    // Each parameter adds "Type name,". For parameters (int id, string name) this
                    // builds "System.Int32 id,System.String name," before the trailing comma is
                    // removed.
                    paramBuilder.Append(typeOfParam).Append(" ").Append(paramName).Append(",");
                }

                // Any appended entry makes the length at least four, so this test skips only the
                // empty case. An action with no parameters therefore returns an empty string.
                if (paramBuilder.Length > 1)
                {
                    paramBuilder.Remove(paramBuilder.Length - 1, 1);
                }
                
                return paramBuilder.ToString();
            }
            catch (Exception ex)
            {
                // Any reflection failure, including one thrown by the Invoke call, is logged here
                // and ends in the null result below.
                Logging.Log(LoggingLevel.Error, () => $"Coverage - {nameof(WebApiControllerPropertyGetter)}.{nameof(GetParameters)} - Error: {ex}");
            }

            return null;
        }
    }
}
