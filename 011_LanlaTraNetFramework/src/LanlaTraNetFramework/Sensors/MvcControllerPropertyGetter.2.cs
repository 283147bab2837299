/*
 * Resolves, by reflection, members of ASP.NET MVC's ControllerContext and ActionDescriptor and of
 * System.Web routing types, then uses them to read a controller's type name, route URL, action
 * name and parameter list as strings. Init takes one sample ControllerContext and looks up every
 * member. It stores them in the fields only after all lookups succeed, so a failed Init leaves any
 * earlier values in place. The getters apply the cached members to live objects. GetActionName,
 * GetRoute and GetParameters use them without null checks, so Init must have returned true first.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using DalteNo.Utilities;

namespace LanlaTraNetFramework.Sensors {
    internal class MvcControllerPropertyGetter {
        private PropertyInfo _controllerProperty;
        private PropertyInfo _routeDataProperty;
        private PropertyInfo _routeProperty;
        /// <summary>
        /// GetRoute compares against this by exact type, so only plain System.Web.Routing.Route
        /// instances have their Url read.
        /// </summary>
        private Type _defaultRouteType;
        private PropertyInfo _defaultRouteUrlProperty;
        private PropertyInfo _actionNameProperty;
        private MethodInfo _getParametersMethod;

        public bool Init(object controllerContext) {
            try {
                var assembly = controllerContext.GetType().Assembly;
                // Only contexts whose own type is defined in an assembly named System.Web.Mvc are
                // handled; any other object makes Init return false.
                if (assembly.GetName().Name == "System.Web.Mvc") {

                    var controllerContextType = assembly.GetType("System.Web.Mvc.ControllerContext");
                    if (controllerContextType == null) {
                        return false;
                    }

                    var controllerProperty = controllerContextType.GetProperty("Controller", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (controllerProperty == null) {
                        return false;
                    }

                    var RouteDataProperty = controllerContextType.GetProperty("RouteData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (RouteDataProperty == null) {
                        return false;
                    }

                    // The routing types live in System.Web, not in the MVC assembly, so that
                    // assembly is found among those already loaded in the current AppDomain.
                    var assemblyWeb = GetAssemblyByName("System.Web");
                    if (assemblyWeb == null) {
                        return false;
                    }

                    var routeDataType = assemblyWeb.GetType("System.Web.Routing.RouteData");
                    if (routeDataType == null) {
                        return false;
                    }

                    var routeProperty = routeDataType.GetProperty("Route", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (routeProperty == null) {
                        return false;
                    }

                    var defaultRouteType = assemblyWeb.GetType("System.Web.Routing.Route");
                    if (defaultRouteType == null) {
                        return false;
                    }

                    var defaultRouteUrlProperty = defaultRouteType.GetProperty("Url", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (defaultRouteUrlProperty == null) {
                        return false;
                    }

                    var actionDescriptorType = assembly.GetType("System.Web.Mvc.ActionDescriptor");
                    if (actionDescriptorType == null) {
                        return false;
                    }

                    // Unlike the other lookups, these two search public members only. A second
                    // public overload named GetParameters would make GetMethod throw
                    // AmbiguousMatchException, which ends in the catch below.
                    var actionNameProperty = actionDescriptorType.GetProperty("ActionName", BindingFlags.Public | BindingFlags.Instance);
                    var getParametersMethod = actionDescriptorType.GetMethod("GetParameters", BindingFlags.Public | BindingFlags.Instance);

                    if (actionNameProperty == null || getParametersMethod == null) {
                        return false;
                    }

                    _controllerProperty = controllerProperty;
                    _routeDataProperty = RouteDataProperty;
                    _routeProperty = routeProperty;
                    _defaultRouteType = defaultRouteType;
                    _defaultRouteUrlProperty = defaultRouteUrlProperty;
                    _actionNameProperty = actionNameProperty;
                    _getParametersMethod = getParametersMethod;
                    return true;
                } else {
                    return false;
                }
            }
            catch (Exception) {
                // Any reflection failure gives false without logging, including a null
                // controllerContext at the first GetType call.
                return false;
            }
        }

        public string GetActionName(object objActionDescriptor) {
            // Yields null when ActionName holds a value that is not a string.
            return _actionNameProperty.GetValue(objActionDescriptor, null) as string;
        }

        private Assembly GetAssemblyByName(string name) {
            // SingleOrDefault returns null when no loaded assembly has this simple name and throws
            // InvalidOperationException when more than one does; inside Init that exception
            // becomes a false result.
            return AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == name);
        }

        public string GetControllerType(object controllerContext) {
            // Each step is null-conditional, so an uninitialised getter or a null Controller gives
            // null; otherwise the controller's full runtime type name is returned.
            return _controllerProperty?.GetValue(controllerContext, null)?.GetType()?.ToString();
        }

        public string GetRoute(object controllerContext) {
            var routeData = _routeDataProperty.GetValue(controllerContext, null);
            if (routeData != null) {
                var route = _routeProperty.GetValue(routeData, null);
                if (route != null) {
                    // This is an exact type match, so a subclass of Route falls to the else
                    // branch. For a plain Route with Url "{Controller}/{Action}/{id}" the result
                    // is "{controller}/{action}/{id}", and a null Url returns
                    // "System.Web.Routing.Route".
                    if (route.GetType() == _defaultRouteType) {
                        return (_defaultRouteUrlProperty.GetValue(route, null) as string)?.ToLower() ?? _defaultRouteType.ToString();
                    } else {
                        // Any other route type is reported by its full type name, because its URL
                        // is not read.
                        return route.GetType().ToString();
                    }
                }
            }
            // A missing RouteData or a missing Route both end here with null.
            return null;
        }

        public string GetParameters(object objActionDescriptor) {
            if (objActionDescriptor == null) {
                return null;
            }
            try {
                var result = _getParametersMethod.Invoke(objActionDescriptor, null);

                // A non-array result and an empty array both give null, so an action with no
                // parameters yields null rather than an empty string.
                var actionParameters = result as Array;
                if (actionParameters == null || actionParameters.Length == 0) {
                    return null;
                }

                var stringBuilder = new StringBuilder();
                Type objActionParameterType = null;
                PropertyInfo parameterTypeProperty = null;
                PropertyInfo parameterNameProperty = null;

                // The element type and its two PropertyInfo objects are taken from the first
                // element and reused for every later one. If the type or name of any element can't
                // be read, the whole result is null.
                foreach (var actionParameter in actionParameters) {
                    if (objActionParameterType == null) {
                        objActionParameterType = actionParameter.GetType();
                    }
                    if (parameterTypeProperty == null) {
                        parameterTypeProperty = objActionParameterType.GetProperty("ParameterType",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    if (parameterTypeProperty == null) {
                        return null;
                    }
                    var parameterType = parameterTypeProperty.GetValue(actionParameter, null) as Type;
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
                    var parameterName = parameterNameProperty.GetValue(actionParameter, null) as string;
                    if (parameterName == null) {
                        return null;
                    }

                    // StringBuilder.Append(object) writes Type.ToString(), so parameters (int id,
                    // string name) build "System.Int32 id, System.String name, " before the trim.
                    stringBuilder.Append(parameterType).Append(" ").Append(parameterName).Append(", ");
                }

                // Trim off last ", "
                if (stringBuilder.Length > 2) {
                    // The example above loses its trailing ", " here, giving "System.Int32 id,
                    // System.String name".
                    stringBuilder.Remove(stringBuilder.Length - 2, 2);
                }

                return stringBuilder.ToString();
            }
            catch (Exception ex) {
                // Exceptions thrown by the invoked GetParameters arrive wrapped in
                // TargetInvocationException, so the inner exception is the one checked.
                var targetInvocationException = ex as TargetInvocationException;
                if (targetInvocationException != null) {
                    if (targetInvocationException.InnerException is LanlaTra.Protect.AttackBlockedException) {
                        return null; // No need to log a coverage error because we purposefully blocked this attack
                    }
                }

                // Every other failure is logged as a warning and null is returned, including a
                // call made before a successful Init.
                Logging.Log(LoggingLevel.Warn, () => $"Coverage - {nameof(MvcControllerPropertyGetter)}.{nameof(GetParameters)}: Error: {ex}");
            }
            return null;
        }
    }
}
