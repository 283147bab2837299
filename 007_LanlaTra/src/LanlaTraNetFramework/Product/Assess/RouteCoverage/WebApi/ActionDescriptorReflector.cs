/*
 * Turns an ASP.NET Web API action descriptor into a WebApiAction that holds the action name and a
 * text list of its parameters, using reflection on a descriptor type fixed at construction. The
 * ActionName property and the GetParameters method are looked up once in the constructor. If
 * either is missing, a warning is logged and the matching part of every result becomes null or an
 * empty string instead of failing. Parameter descriptors are inspected one by one each time
 * BuildAction runs.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using DalteNo.Logs;
using LanlaTraNetFramework.Product.Assess.RouteCoverage;
using NLog;
using LanlaTraNetFramework.RouteCoverage.WebApi;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
    public class ActionDescriptorReflector : IActionDescriptorReflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WebApi.ActionDescriptorReflector));
        private readonly PropertyInfo _actionNameProperty;
        private readonly MethodInfo _getParametersMethod;
        /// <summary>
        /// One shared instance is returned for every null descriptor.
        /// </summary>
        private readonly WebApiAction _emptyAction = new WebApiAction(string.Empty, string.Empty);

        public ActionDescriptorReflector(Type actionDescriptorType)
        {
            // Only public members are searched here, unlike the MVC getter, which also looks at
            // non-public ones.
            _actionNameProperty = actionDescriptorType.GetProperty("ActionName", BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (_actionNameProperty == null)
            {
                Logger.Warn(() => $"Failed to find 'ActionName' property on type:{actionDescriptorType.Name}");
            }

            _getParametersMethod = actionDescriptorType.GetMethod("GetParameters");
            if (_getParametersMethod == null)
            {
                Logger.Warn(() => $"Failed to find 'GetParameters' method on type:{actionDescriptorType.Name}");
            }
        }

        public WebApiAction BuildAction(object actionDescriptor)
        {
            if (actionDescriptor == null)
            {
                return _emptyAction;
            }

            string actionName = GetActionName(actionDescriptor);
            string parameters = GetParameters(actionDescriptor);
            return new WebApiAction(actionName, parameters);
        }

        /// <summary>
        /// Yields null, not an empty string, when the property was not found or its value is not a
        /// string.
        /// </summary>
        private string GetActionName(object actionDescriptor)
        {
            return _actionNameProperty != null
                ? _actionNameProperty.GetValue(actionDescriptor) as string
                : null;
        }
        private string GetParameters(object actionDescriptor)
        {
            if (_getParametersMethod == null)
            {
                return string.Empty;
            }

            // Any ICollection is accepted, and a non-collection result gives an empty string. An
            // exception thrown by the invoked method is not caught here and reaches the caller of
            // BuildAction.
            var parametersObject = _getParametersMethod.Invoke(actionDescriptor, null) as ICollection;
            if (parametersObject == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            Type parameterDescriptorType = null;
            PropertyInfo propertyType = null;
            PropertyInfo propertyName = null;
            foreach (var descriptor in parametersObject)
            {
                // Both properties are resolved again for every element, so descriptors of
                // different types in one collection are each read by their own members.
                parameterDescriptorType = descriptor.GetType();

                propertyType = parameterDescriptorType.GetProperty("ParameterType", BindingFlags.Public | BindingFlags.Instance);
                if (propertyType == null)
                {
                    Logger.Debug(() => $"Failed to find 'ParameterType' property on type:{parameterDescriptorType.Name}");
                    return string.Empty;
                }
                propertyName = parameterDescriptorType.GetProperty("ParameterName", BindingFlags.Public | BindingFlags.Instance);
                if (propertyName == null)
                {
                    Logger.Debug(() => $"Failed to find 'ParameterName' property on type:{parameterDescriptorType.Name}");
                    return string.Empty;
                }

                // A missing or wrongly typed value on any parameter discards everything gathered
                // so far and returns an empty string.
                Type typeObj = propertyType.GetValue(descriptor) as Type;
                if (typeObj == null)
                {
                    return string.Empty;
                }
                string nameObj = propertyName.GetValue(descriptor) as string;
                if (nameObj == null)
                {
                    return string.Empty;
                }

                sb.Append(typeObj).Append(" ").Append(nameObj).Append(", ");
            }
            // Drops the trailing comma and space, so int id and string q give System.Int32 id,
            // System.String q. An empty collection stays an empty string.
            if (sb.Length > 2)
            {
                sb.Remove(sb.Length - 2, 2);
            }

            return sb.ToString();
        }
    }
}
