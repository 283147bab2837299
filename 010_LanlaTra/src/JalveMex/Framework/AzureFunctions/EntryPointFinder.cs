/*
 * Finds Azure Functions entry points by reflecting over a type's public methods and comparing
 * attribute type names as strings. A method qualifies when it has the function-name attribute of
 * either the in-process WebJobs model or the isolated worker model. At least one of its parameters
 * must also carry a supported trigger attribute from the matching namespace. Find scans each
 * method through FindMethodEntryPoint, which builds the entry point with GetEntryPoint.
 * GetEntryPoint reads the function name from the attribute's Name property and captures the
 * trigger kind plus the trigger attribute's property values as strings.
 */
using LanlaTra.Framework.AzureFunctions;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Reflections over an Azure Functions app-like library and finds all Azure Functions entry
    /// points.
    /// </summary>
    ///  <seealso cref="JalveMex.Framework.AzureFunctions.IEntryPointFinder" />
    public class EntryPointFinder : IEntryPointFinder
    {
        /// <summary>
        /// These full names are compared with the method attribute's type name; the first marks an
        /// in-process entry point and the second an isolated one.
        /// </summary>
        private const string InProcessEntryPointAttributeFullName = "Microsoft.Azure.WebJobs.FunctionNameAttribute";
        private const string IsolatedProcessEntryPointAttributeFullName = "Microsoft.Azure.Functions.Worker.FunctionAttribute";

        private static readonly ILogger Logger = NLogManager.CreateLogger("EntryPointFinder");

        /// <summary>
        /// Keys omit the namespace and the "Attribute" suffix, which GetTriggerInfo adds. For
        /// example, in-process "HttpTrigger" becomes
        /// "Microsoft.Azure.WebJobs.HttpTriggerAttribute". Methods with any other trigger produce
        /// no entry point.
        /// </summary>
        private readonly Dictionary<string, AzureFunctionsTriggerType> _supportedTriggerTypes =
            new Dictionary<string, AzureFunctionsTriggerType>
            {
                { "HttpTrigger", AzureFunctionsTriggerType.Http },
                { "ServiceBusTrigger", AzureFunctionsTriggerType.ServiceBus }
            };

        /// <summary>
        /// Reflects over the specified type searching for Azure Functions entry points.
        /// </summary>
        /// <typeparam name="T">Type containing Azure Functions entry point(s).</typeparam>
        /// <returns>An array of entry points.</returns>
        public IEntryPoint[] Find<T>()
        {
            return Find(typeof(T));
        }

        /// <summary>
        /// Reflects over the specified type searching for Azure Functions entry points.
        /// </summary>
        /// <param name="type">Type containing Azure Functions entry point(s).</param>
        /// <returns>An array of entry points.</returns>
        public IEntryPoint[] Find(Type type)
        {
            // Without binding flags this returns public instance and static methods, including
            // inherited ones such as ToString, which simply have no matching attribute.
            var methods = type.GetMethods();
            var entryPoints = new List<IEntryPoint>();
            var e = 0;

            while (e < methods.Length)
            {
                var methodInfo = methods[e];

                var entryPoint = FindMethodEntryPoint(methodInfo);

                if (entryPoint != null)
                {
                    Logger.Trace(
                        $"Azure Functions trigger found - Entry point: '{entryPoint.Id}'; Trigger type: '{entryPoint.TriggerInfo.TriggerType}'; In process: '{entryPoint.IsInProcess}'.");

                    entryPoints.Add(entryPoint);
                }

                e++;
            }

            // Returns an empty array when no method qualifies.
            return entryPoints.ToArray();
        }

        /// <summary>
        /// Reflects over the specified method info searching for an Azure Functions entry point.
        /// </summary>
        /// <param name="methodInfo"></param>
        /// <returns>An <see cref="IEntryPoint"/> instance if found; otherwise <c>null</c>.</returns>
        public IEntryPoint FindMethodEntryPoint(MethodInfo methodInfo)
        {
            // The first attribute that yields an entry point wins; the remaining attributes are
            // not examined.
            foreach (var attribute in methodInfo.GetCustomAttributes())
            {
                var methodAttributeFullName = attribute.GetType().FullName;
                IEntryPoint entryPoint;

                entryPoint = methodAttributeFullName == InProcessEntryPointAttributeFullName ?
                        GetEntryPoint(methodInfo, attribute, isInProcess: true) :
                        methodAttributeFullName == IsolatedProcessEntryPointAttributeFullName ?
                        GetEntryPoint(methodInfo, attribute, isInProcess: false) :
                        null;

                // Also reached when the function-name attribute matched but no supported trigger
                // parameter exists, so scanning moves on to the next attribute.
                if (entryPoint == null)
                {
                    continue;
                }

                Logger.Trace($"Azure Functions trigger found - Entry point: '{entryPoint.Id}'; Trigger type: '{entryPoint.TriggerInfo.TriggerType}'; In process: '{entryPoint.IsInProcess}'.");

                return entryPoint;
            }

            return null;
        }

        /// <summary>
        /// Returns null when no supported trigger is found. GetFunctionName runs first, so an
        /// attribute lacking a Name property throws even in that case.
        /// </summary>
        private IEntryPoint GetEntryPoint(MethodInfo entryPoint, Attribute methodAttribute, bool isInProcess)
        {
            var functionName = GetFunctionName(methodAttribute);
            var triggerInfo = GetTriggerInfo(entryPoint, isInProcess);
            // Names keep the method's declaration order.
            var parameterNames = entryPoint.GetParameters().Select(i => i.Name).ToArray();

            return triggerInfo != null
                ? new EntryPoint(functionName, entryPoint.DeclaringType, entryPoint.Name, parameterNames, triggerInfo, isInProcess)
                : null;
        }

        /// <summary>
        /// Scans parameters in order, then each parameter's attributes, then each supported
        /// trigger; the first name match is returned.
        /// </summary>
        private ITriggerInfo GetTriggerInfo(MethodInfo methodInfo, bool isInProcess)
        {
            var parameterInfos = methodInfo.GetParameters();

            for (var i = 0; i < parameterInfos.Length; i++)
            {
                foreach (var attribute in parameterInfos[i].GetCustomAttributes())
                {
                    var attributeType = attribute.GetType();
                    var attributeName = attributeType.FullName;

                    foreach (var supportedTriggerType in _supportedTriggerTypes)
                    {
                        // Because && binds tighter than ||, this skips unless the name matches the
                        // namespace of the hosting model. For example, an isolated method with
                        // "Microsoft.Azure.WebJobs.HttpTriggerAttribute" is skipped.
                        if (isInProcess && attributeName != $"Microsoft.Azure.WebJobs.{supportedTriggerType.Key}Attribute" ||
                            !isInProcess && attributeName != $"Microsoft.Azure.Functions.Worker.{supportedTriggerType.Key}Attribute")
                        {
                            continue;
                        }

                        // TypeId comes from the Attribute base class and is left out of the
                        // captured trigger settings.
                        var properties = attributeType.GetProperties().Where(p => p.Name != "TypeId");
                        var triggerInfo = new Dictionary<string, string>();

                        foreach (var propertyInfo in properties)
                        {
                            // Interpolation turns a null property value into an empty string.
                            triggerInfo.Add(propertyInfo.Name, $"{propertyInfo.GetValue(attribute)}");
                        }

                        return new TriggerInfo(supportedTriggerType.Value, attribute, triggerInfo);
                    }
                }
            }

            // Reached only when no parameter attribute matched a supported trigger for this
            // hosting model.
            Logger.Trace($"No trigger found for entry point '{methodInfo.DeclaringType?.FullName}.{methodInfo.Name}'.");

            return null;
        }

        /// <summary>
        /// Validates the attribute type name again, so a direct call with any other attribute
        /// throws instead of reading an unrelated Name property.
        /// </summary>
        private static string GetFunctionName(Attribute methodAttribute)
        {
            var methodAttributeType = methodAttribute.GetType();
            var methodAttributeTypeFullName = $"{methodAttributeType}";

            if (!(methodAttributeTypeFullName == InProcessEntryPointAttributeFullName ||
                  methodAttributeTypeFullName == IsolatedProcessEntryPointAttributeFullName))
            {
                throw new Exception($"Azure Functions method attribute type name '{methodAttributeTypeFullName}' is unexpected.");
            }

            var propertyName = "Name";
            var property = methodAttributeType.GetProperty(propertyName);

            if (property == null)
            {
                throw new Exception(
                    $"Azure Functions method attribute type '{methodAttributeType}' does not have a property called '{propertyName}'.");
            }

            // A null value passes the check below and becomes a null function name.
            var value = property.GetValue(methodAttribute);

            // Requires exactly string; any other runtime type throws.
            if (value != null && value.GetType() != typeof(string))
            {
                throw new Exception(
                    $"Expected Azure Functions method attribute type '{methodAttributeType}' to have property '{propertyName}' be of type 'string', but it was '{value.GetType()}'.");
            }

            return (string)value;
        }
    }
}
