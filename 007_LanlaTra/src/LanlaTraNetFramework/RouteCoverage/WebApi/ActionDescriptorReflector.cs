/*
 * Turns an action descriptor object into a WebApiAction holding its action name and a
 * comma-separated parameter list, using reflection instead of a compile-time reference to the
 * descriptor's type. The constructor looks up the public ActionName property and the GetParameters
 * method once for one descriptor type, and logs a warning for each one it can't find. BuildAction
 * then reuses those lookups for every descriptor instance it is given. A missing member gives a
 * null name or an empty parameter string rather than an exception.
 */
using DalteNo.Logs;
using NLog;
using System;
using System.Collections;
using System.Reflection;
using System.Text;

namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    public class ActionDescriptorReflector : IActionDescriptorReflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ActionDescriptorReflector");

        private readonly PropertyInfo _actionNameProperty;
        private readonly MethodInfo _getParametersMethod;
        /// <summary>
        /// Shared result for null descriptors, so repeated null calls return the same instance.
        /// </summary>
        private readonly WebApiAction _emptyAction = new WebApiAction(string.Empty, string.Empty);

        public ActionDescriptorReflector(Type actionDescriptorType)
        {
            _actionNameProperty = actionDescriptorType.GetProperty("ActionName", BindingFlags.Public | BindingFlags.Instance);
            if (_actionNameProperty is null)
            {
                Logger.Warn(() => "Failed to find 'ActionName' property on type:" + actionDescriptorType.Name);
            }

            _getParametersMethod = actionDescriptorType.GetMethod("GetParameters");
            if (_getParametersMethod is null)
            {
                Logger.Warn(() => "Failed to find 'GetParameters' method on type:" + actionDescriptorType.Name);
            }
        }

        public WebApiAction BuildAction(object actionDescriptor)
        {
            if (actionDescriptor is null)
            {
                return _emptyAction;
            }

            var actionName = GetActionName(actionDescriptor);
            var parameters = GetParameters(actionDescriptor);

            return new WebApiAction(actionName, parameters);
        }

        /// <summary>
        /// Returns null, not an empty string, when the type has no public instance ActionName or
        /// its value is not a string.
        /// </summary>
        private string GetActionName(object actionDescriptor)
        {
            if (_actionNameProperty is null)
            {
                return null;
            }

            return _actionNameProperty.GetValue(actionDescriptor) as string;
        }

        /// <summary>
        /// Builds text such as "System.Int32 id, System.String q" for parameters int id and string
        /// q. If any parameter lacks a readable ParameterType or ParameterName, everything gathered
        /// so far is dropped and the result is an empty string.
        /// </summary>
        private string GetParameters(object actionDescriptor)
        {
            if (_getParametersMethod is null)
            {
                return string.Empty;
            }

            // A null return, or one that is not an ICollection, is treated as having no
            // parameters.
            if (!(_getParametersMethod.Invoke(actionDescriptor, null) is ICollection parameters))
            {
                return string.Empty;
            }

            var strBuilder = new StringBuilder();
            foreach (var parameter in parameters)
            {
                var type = parameter.GetType();
                var parameterTypeProperty = type.GetProperty("ParameterType", BindingFlags.Public | BindingFlags.Instance);
                if (parameterTypeProperty is null)
                {
                    Logger.Debug(() => "Failed to find 'ParameterType' property on type:" + type.Name);
                    return string.Empty;
                }

                var parameterNameProperty = type.GetProperty("ParameterName", BindingFlags.Public | BindingFlags.Instance);
                if (parameterNameProperty is null)
                {
                    Logger.Debug(() => "Failed to find 'ParameterName' property on type:" + type.Name);
                    return string.Empty;
                }

                var paramType = parameterTypeProperty.GetValue(parameter, null) as Type;
                if (paramType is null)
                {
                    return string.Empty;
                }

                var paramName = parameterNameProperty.GetValue(parameter, null) as string;
                if (paramName is null)
                {
                    return string.Empty;
                }

                strBuilder.Append(paramType).Append(" ").Append(paramName).Append(", ");
            }

            // Strips the ", " left after the last parameter; with no parameters the builder is
            // empty and is left as is.
            if (strBuilder.Length > 2)
            {
                strBuilder.Remove(strBuilder.Length - 2, 2);
            }

            return strBuilder.ToString();
        }
    }
}
