/*
 * Finds Azure Functions entry points on a type by reflection, matching attributes by their full
 * type name strings. For each public method carrying the in-process or isolated function
 * attribute, GetEntryPoint reads the function name from that attribute's Name property. It then
 * asks GetTriggerInfo for the first parameter attribute naming a supported trigger, and builds an
 * EntryPoint only when one is found. The trigger attribute's properties are copied into a string
 * dictionary for later readers such as the Service Bus connection lookup. Methods with neither
 * attribute, or with no supported trigger, are skipped, so Find returns an empty array rather than
 * null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Framework.AzureFunctions
{
    public class EntryPointFinder : IEntryPointFinder
    {
        /// <summary>
        /// The in-process name also fixes the Microsoft.Azure.WebJobs namespace that GetTriggerInfo
        /// expects on trigger attributes; the isolated name fixes Microsoft.Azure.Functions.Worker.
        /// </summary>
        private const string InProcessEntryPointAttributeFullName = "Microsoft.Azure.WebJobs.FunctionNameAttribute";
        private const string IsolatedProcessEntryPointAttributeFullName = "Microsoft.Azure.Functions.Worker.FunctionAttribute";

        public IEntryPoint[] Find<T>()
        {
            return Find(typeof(T));
        }

        public IEntryPoint[] Find(Type type)
        {
            // Returns public instance and static methods, inherited ones included; methods
            // inherited from object carry no function attribute and fall through as null below.
            MethodInfo[] methods = type.GetMethods();

            List<IEntryPoint> entryPoints = new List<IEntryPoint>();

            foreach (MethodInfo method in methods)
            {
                object[] attributes = method.GetCustomAttributes().ToArray();

                // Each attribute is tested on its own, so a method carrying both the in-process
                // and the isolated attribute would add two entry points.
                foreach (Attribute attribute in attributes)
                {
                    string methodAttributeName = attribute.GetType().FullName;

                    IEntryPoint entryPoint;
                    if (methodAttributeName == InProcessEntryPointAttributeFullName)
                    {
                        entryPoint = GetEntryPoint(method, attribute, isInProcess: true);
                    }
                    else if (methodAttributeName == IsolatedProcessEntryPointAttributeFullName)
                    {
                        entryPoint = GetEntryPoint(method, attribute, isInProcess: false);
                    }
                    else
                    {
                        // Unrecognized attribute - entry point will be null.
                        entryPoint = null;
                    }

                    // Null here means either an unrelated attribute or a function method without a
                    // supported trigger parameter.
                    if (entryPoint != null)
                    {
                        Logger.Trace($"Azure Functions trigger found - Entry point: '{entryPoint.Id}'; Trigger type: '{entryPoint.TriggerInfo.TriggerType}'; In process: '{entryPoint.IsInProcess}'.");
                        entryPoints.Add(entryPoint);
                    }
                }
            }

            return entryPoints.ToArray();
        }

        /// <summary>
        /// The function name is read before the trigger check, so a malformed function attribute
        /// throws even on a method that would otherwise be dropped for lacking a trigger.
        /// </summary>
        private IEntryPoint GetEntryPoint(MethodInfo entryPoint, Attribute methodAttribute, bool isInProcess)
        {
            string functionName = GetFunctionName(methodAttribute);

            ITriggerInfo triggerInfo = GetTriggerInfo(entryPoint, isInProcess);

            // Names are kept in declaration order, which InvokedEntryPoint relies on to pair each
            // name with the argument value at the same index.
            string[] methodParameterNames = entryPoint.GetParameters().Select(i => i.Name).ToArray();

            if (triggerInfo != null)
            {
                return new EntryPoint(functionName, entryPoint.DeclaringType, entryPoint.Name, methodParameterNames, triggerInfo, isInProcess);
            }

            return null;
        }

        /// <summary>
        /// Scans parameters in order and returns on the first attribute whose full name matches a
        /// supported trigger in the namespace for the hosting model; later parameters are not
        /// examined.
        /// </summary>
        private ITriggerInfo GetTriggerInfo(MethodInfo methodInfo, bool isInProcess)
        {
            ParameterInfo[] parameters = methodInfo.GetParameters();

            // Find the entry point method parameters that depend on a supported Azure Functions type.
            foreach (ParameterInfo parameter in parameters)
            {
                object[] attributes = parameter.GetCustomAttributes().ToArray();

                foreach (Attribute attribute in attributes)
                {
                    Type type = attribute.GetType();

                    foreach (var triggerType in _supportedTriggerTypes)
                    {
                        // Example: for the HttpTrigger key an in-process method needs
                        // "Microsoft.Azure.WebJobs.HttpTriggerAttribute", while an isolated one
                        // needs "Microsoft.Azure.Functions.Worker.HttpTriggerAttribute"; any other
                        // name tries the next key.
                        if (isInProcess && type.FullName != $"Microsoft.Azure.WebJobs.{triggerType.Key}Attribute")
                        {
                            continue;
                        }

                        if (!isInProcess && type.FullName != $"Microsoft.Azure.Functions.Worker.{triggerType.Key}Attribute")
                        {
                            continue;
                        }

                        // TypeId is declared on the Attribute base class for every attribute, so
                        // it is left out to keep only trigger settings.
                        PropertyInfo[] typeProperties = type.GetProperties().Where(i => i.Name != "TypeId").ToArray();
                        var properties = new Dictionary<string, string>();

                        foreach (PropertyInfo typeProperty in typeProperties)
                        {
                            // Interpolation turns a null property value into an empty string, so
                            // the dictionary never holds null; a Connection property set to
                            // "MyBus" is stored as "Connection" mapped to "MyBus".
                            properties.Add(typeProperty.Name, $"{typeProperty.GetValue(attribute)}");
                        }

                        return new TriggerInfo(triggerType.Value, attribute, properties);
                    }
                }
            }


            // If a method has no supported classes, then the assumption is that it is not an azure function entry point, so
            // no trigger info found.

            Logger.Trace($"No trigger found for entry point '{methodInfo.DeclaringType?.FullName}.{methodInfo.Name}'.");
            return null;
        }

        /// <summary>
        /// Type.ToString on these non-generic attribute types yields the full name, which is what
        /// the constants hold; any other attribute throws rather than returning a name.
        /// </summary>
        private string GetFunctionName(Attribute methodAttribute)
        {
            Type type = methodAttribute.GetType();
            string attributeTypeName = $"{type}";

            if (attributeTypeName != InProcessEntryPointAttributeFullName && attributeTypeName != IsolatedProcessEntryPointAttributeFullName)
            {
                throw new Exception($"Azure Functions method attribute type name '{attributeTypeName}' is unexpected.");
            }

            const string functionNamePropertyName = "Name";
            PropertyInfo nameProperty = type.GetProperty(functionNamePropertyName);
            if (nameProperty == null)
            {
                throw new Exception($"Azure Functions method attribute type '{type}' does not have a property called '{functionNamePropertyName}'.");
            }

            object functionNameValue = nameProperty.GetValue(methodAttribute);
            if (functionNameValue.GetType() != typeof(string))
            {
                throw new Exception($"Expected Azure Functions method attribute type '{type}' to have property '{functionNamePropertyName}' be of type 'string', but it was '{functionNameValue.GetType()}'.");
            }

            return (string)functionNameValue;
        }

        /// <summary>
        /// Keys are trigger attribute class names without the "Attribute" suffix, which
        /// GetTriggerInfo adds along with a namespace prefix; supporting a new trigger needs both
        /// an entry here and a matching enum member.
        /// </summary>
        private readonly Dictionary<string, AzureFunctionsTriggerType> _supportedTriggerTypes = new Dictionary<string, AzureFunctionsTriggerType>
        {
            {"HttpTrigger", AzureFunctionsTriggerType.Http},
            {"ServiceBusTrigger", AzureFunctionsTriggerType.ServiceBus}
        };

        private static readonly ILogger Logger = NLogManager.CreateLogger("EntryPointFinder");
    }
}
