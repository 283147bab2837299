/*
 * Does for ASP.NET Web API what the MVC getter does. Init walks from one sample action context to
 * its ActionDescriptor and ControllerContext and caches seven PropertyInfo objects. It writes them
 * only after every lookup succeeds, so Init must have returned true before any getter runs. The
 * getters then read an action name, controller type name, route template and parameter list from
 * later action contexts. They give string.Empty when the action context or an intermediate object
 * is null, and null when the final value is missing or not a string.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using DalteNo.Utilities;

namespace LanlaTraNetFramework.Sensors {
    internal class WebApiControllerPropertyGetter {
        private PropertyInfo _actionDescriptorField;
        private PropertyInfo _actionNameField;
        private PropertyInfo _controllerContextField;
        private PropertyInfo _controllerField;
        private PropertyInfo _routeDataField;
        private PropertyInfo _routeField;
        private PropertyInfo _routeTemplateField;

        internal bool Init(object actionContext) {
            try {
                var actionDescriptorProperty = actionContext.GetType().GetProperty("ActionDescriptor", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (actionDescriptorProperty == null) {
                    return false;
                }

                // ActionName is found on the runtime type of the sample's ActionDescriptor value.
                // A null descriptor throws at GetType here, and Init returns false through the
                // catch.
                var actionNameProperty = actionDescriptorProperty.GetValue(actionContext, null).GetType().GetProperty("ActionName", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (actionNameProperty == null) {
                    return false;
                }

                var controllerContextProperty = actionContext.GetType().GetProperty("ControllerContext", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (controllerContextProperty == null) {
                    return false;
                }

                // A null controller context likewise makes the next GetType call throw, ending in
                // the catch.
                var objControllerContext = controllerContextProperty.GetValue(actionContext, null);

                PropertyInfo controllerProperty;
                PropertyInfo RouteDataProperty;
                PropertyInfo routeProperty;
                PropertyInfo routeTemplateProperty;
                // The Web API routing interfaces are taken from the controller context's own
                // assembly, not searched for among loaded assemblies.
                var assemblyWeb = objControllerContext.GetType().Assembly;


                controllerProperty = objControllerContext.GetType().GetProperty("Controller", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (controllerProperty == null) {
                    return false;
                }

                RouteDataProperty = objControllerContext.GetType().GetProperty("RouteData", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (RouteDataProperty == null) {
                    return false;
                }

                var iHttpRouteDataType = assemblyWeb.GetType("System.Web.Http.Routing.IHttpRouteData");
                if (iHttpRouteDataType == null) {
                    return false;
                }

                var iHttpRouteType = assemblyWeb.GetType("System.Web.Http.Routing.IHttpRoute");
                if (iHttpRouteType == null) {
                    return false;
                }

                // Properties declared on the IHttpRouteData and IHttpRoute interfaces can be read
                // from any object implementing them, whatever its concrete class.
                routeProperty = iHttpRouteDataType.GetProperty("Route", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (routeProperty == null) {
                    return false;
                }

                routeTemplateProperty = iHttpRouteType.GetProperty("RouteTemplate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                if (routeTemplateProperty == null) {
                    return false;
                }
                _actionDescriptorField = actionDescriptorProperty;
                _actionNameField = actionNameProperty;
                _controllerContextField = controllerContextProperty;
                _controllerField = controllerProperty;
                _routeDataField = RouteDataProperty;
                _routeField = routeProperty;
                _routeTemplateField = routeTemplateProperty;
            }
            catch (Exception ex) {
                // Failures are logged only at verbose level, then reported as false.
                Logging.LogVerbose(() => $"{nameof(WebApiControllerPropertyGetter)}.{nameof(Init)}: Error initializing - {ex}");
                return false;
            }

            return true;
        }

        internal string GetAction(object actionContext) {
            if (actionContext == null) {
                // A null action context gives an empty string here, while a non-string ActionName
                // further down gives null.
                return string.Empty;
            }

            var objActionDescriptor = _actionDescriptorField.GetValue(actionContext, null);
            if (objActionDescriptor == null) {
                return string.Empty;
            }

            // Each call's descriptor is read with the PropertyInfo found on the sample
            // descriptor's type.
            return _actionNameField.GetValue(objActionDescriptor, null) as string;
        }

        internal string GetControllerType(object actionContext) {
            if (actionContext == null) {
                return string.Empty;
            }

            var objControllerContext = _controllerContextField.GetValue(actionContext, null);
            if (objControllerContext == null) {
                return string.Empty;
            }

            // Returns the controller's full runtime type name, or null when Controller is null.
            return _controllerField.GetValue(objControllerContext, null)?.GetType()?.ToString();
        }

        internal string GetRoute(object actionContext) {
            if (actionContext == null) {
                return string.Empty;
            }

            var objControllerContext = _controllerContextField.GetValue(actionContext, null);
            if (objControllerContext == null) {
                return string.Empty;
            }

            var objRouteData = _routeDataField.GetValue(objControllerContext, null);
            if (objRouteData == null) {
                return string.Empty;
            }

            var objRoute = _routeField.GetValue(objRouteData, null);
            if (objRoute == null) {
                return string.Empty;
            }

            // The template comes back as stored, for example "api/{controller}/{id}". Unlike the
            // MVC getter's GetRoute, it is not lowercased.
            return _routeTemplateField.GetValue(objRoute, null) as string;
        }

        public string GetParameters(object actionContext) {
            try {
                if (actionContext == null) {
                    return string.Empty;
                }

                var objActionDescriptor = _actionDescriptorField.GetValue(actionContext, null);
                if (objActionDescriptor == null) {
                    return string.Empty;
                }

                var objActionDescriptorType = objActionDescriptor.GetType();
                // GetParameters is looked up again on every call from the descriptor's runtime
                // type, searching public methods only, rather than cached by Init. A missing
                // method gives null.
                var getParametersMethod = objActionDescriptorType.GetMethod("GetParameters");
                if (getParametersMethod == null) {
                    return null;
                }

                var result = getParametersMethod.Invoke(objActionDescriptor, null);
                if (result == null) {
                    return null;
                }

                // A result that is not an ICollection throws InvalidCastException here, which the
                // catch logs.
                var objActionParameters = (ICollection)result;

                var stringBuilder = new StringBuilder();
                Type objActionParameterType = null;
                PropertyInfo parameterTypeProperty = null;
                PropertyInfo parameterNameProperty = null;

                // As in the MVC getter, the element type and properties come from the first
                // parameter and are reused. An empty collection skips the loop and returns an
                // empty string, not null.
                foreach (var objActionParameter in objActionParameters) {
                    if (objActionParameterType == null) {
                        objActionParameterType = objActionParameter.GetType();
                    }
                    if (parameterTypeProperty == null) {
                        parameterTypeProperty = objActionParameterType.GetProperty("ParameterType",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    if (parameterTypeProperty == null) {
                        return null;
                    }
                    var parameterType = parameterTypeProperty.GetValue(objActionParameter, null) as Type;
                    if (parameterType == null) {
                        return null;
                    }

                    if (parameterNameProperty == null) {
                        parameterNameProperty = objActionParameterType.GetProperty("ParameterName",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    if (parameterNameProperty == null) {
                        return null;
                    }
                    var parameterName = parameterNameProperty.GetValue(objActionParameter, null) as string;
                    if (parameterName == null) {
                        return null;
                    }

                    // Parameters (int id, string name) build "System.Int32 id, System.String name,
                    // ", and the trim below removes the last two characters.
                    stringBuilder.Append(parameterType).Append(" ").Append(parameterName).Append(", ");
                }

                // Trim off last ", "
                if (stringBuilder.Length > 2) {
                    stringBuilder.Remove(stringBuilder.Length - 2, 2);
                }

                return stringBuilder.ToString();
            }
            catch (Exception ex) {
                // Every exception is logged as a warning and null is returned. Unlike the MVC
                // getter, there is no special case for a wrapped AttackBlockedException.
                Logging.Log(LoggingLevel.Warn, () => $"Coverage - {nameof(WebApiControllerPropertyGetter)}.{nameof(GetParameters)} - Error: {ex}");
            }

            return null;
        }
    }
}
