/*
 * Turns an action descriptor object, whose type is only known at run time, into a WebApiAction
 * holding its action name and a text list of its parameters. The constructor looks up the
 * ActionName property and the GetParameters method once for the given descriptor type, and
 * BuildAction reads them on each call. A member that cannot be found is logged when the reflector
 * is built and afterwards gives a null name or empty parameter text.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Text;
    using DalteNo.Logs;
    using NLog;
    public class ActionDescriptorReflector : IActionDescriptorReflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ActionDescriptorReflector");
        /// <summary>
        /// Shared result for a null descriptor, so every such call gets this same instance.
        /// </summary>
        private readonly WebApiAction _emptyAction = new WebApiAction(string.Empty, string.Empty);
        private readonly PropertyInfo _actionNameProperty;
        private readonly MethodInfo _getParametersMethod;

        /// <summary>
        /// The members found here belong to actionDescriptorType, so an instance should only be
        /// given descriptors of that type or its subtypes.
        /// </summary>
        public ActionDescriptorReflector(Type actionDescriptorType)
        {
            this._actionNameProperty = actionDescriptorType.GetProperty("ActionName", BindingFlags.Instance | BindingFlags.Public);
            if (this._actionNameProperty == null)
            {
                Logger.Warn(() => "Failed to find 'ActionName' property on type:" + actionDescriptorType.Name);
            }

            this._getParametersMethod = actionDescriptorType.GetMethod("GetParameters");
            if (this._getParametersMethod == null)
            {
                Logger.Warn(() => "Failed to find 'GetParameters' method on type:" + actionDescriptorType.Name);
            }
        }

        public WebApiAction BuildAction(object actionDescriptor)
        {
            if (actionDescriptor == null)
            {
                return this._emptyAction;
            }

            string actionName = this.GetActionName(actionDescriptor);
            string parameters = this.GetParameters(actionDescriptor);
            return new WebApiAction(actionName, parameters);
        }

        /// <summary>
        /// Returns null, not empty text, when the property is missing or its value is not a string.
        /// </summary>
        private string GetActionName(object actionDescriptor)
        {
            if (this._actionNameProperty == null)
            {
                return null;
            }

            return this._actionNameProperty.GetValue(actionDescriptor) as string;
        }

        private string GetParameters(object actionDescriptor)
        {
            if (this._getParametersMethod == null)
            {
                return string.Empty;
            }

            // This is where'd it be handy to be able to cache a reader, downside is there is no strong type
            //  we have use to reflect across framework versions. I tried caching 
            //  the collection properties worked but the value was extremely brittle.
            object retVal = this._getParametersMethod.Invoke(actionDescriptor, null);
            // A result that is not an ICollection, including null, yields empty text.
            if (!(retVal is ICollection parameters))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // Each parameter is inspected through its own runtime type. A parameter that lacks
            // ParameterType or ParameterName, or holds a non-Type or null value, discards the
            // whole list and returns empty text rather than a partial one.
            foreach (object param in parameters)
            {
                Type parameterDescriptorType = param.GetType();
                // Technically ParameterDescriptor == ReflectedParameterDescriptor
                // ReflectedParameterDescriptor.ParameterType == MemberInfo.Type
                // But the fields "ParameterInfo" are not available until runtime (unlike MemberInfo.Type)
                PropertyInfo hasParameterTypeProperty = parameterDescriptorType.GetProperty("ParameterType", BindingFlags.Instance | BindingFlags.Public);
                if (hasParameterTypeProperty == null)
                {
                    Logger.Debug(() => "Failed to find 'ParameterType' property on type:" + parameterDescriptorType.Name);
                    return string.Empty;
                }


                // This is a more potent version of ReflectedParameterDescriptor.ParameterInfo.Name,
                // this is the actual name of the argument that is accessed through the context as indexer.
                PropertyInfo hasParameterNameProperty = parameterDescriptorType.GetProperty("ParameterName", BindingFlags.Instance | BindingFlags.Public);
                if (hasParameterNameProperty == null)
                {
                    Logger.Debug(() => "Failed to find 'ParameterName' property on type:" + parameterDescriptorType.Name);
                    return string.Empty;
                }

                if (!(hasParameterTypeProperty.GetValue(param, null) is Type parameterType))
                {
                    return string.Empty;
                }

                string parameterName = hasParameterNameProperty.GetValue(param, null) as string;
                if (parameterName == null)
                {
                    return string.Empty;
                }

                // Appending a Type writes its namespace-qualified name, so an int named id adds
                // "System.Int32 id, ".
                sb.Append(parameterType).Append(" ").Append(parameterName).Append(", ");
            }

            // Drops the trailing separator: "System.Int32 id, System.String name, " becomes
            // "System.Int32 id, System.String name". With no parameters the builder stays empty.
            if (sb.Length > 2)
            {
                sb.Remove(sb.Length - 2, 2);
            }

            return sb.ToString();
        }
    }
}
