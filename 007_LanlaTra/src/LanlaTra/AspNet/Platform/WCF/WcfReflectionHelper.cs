#nullable enable
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using DalteNo.Extensions;

namespace LanlaTra.AspNet.Platform.WCF
{
    /// <summary>
    /// A helper for extracting data about WCF services from their interfaces and methods.
    /// </summary>
    public static class WcfReflectionHelper
    {
        /// <param name="wcfServiceConcreteType">A WCF service's concrete type, e.g. Type.GetType("MyWcfServiceImpl")</param>
        /// <returns>Public methods that are associated with the WCF service</returns>
        public static IEnumerable<MethodInfo> GetOperationsInService(Type wcfServiceConcreteType)
        {
            // Only interfaces carrying ServiceContractAttribute, directly or inherited, count as
            // contracts; a class with none yields an empty sequence.
            var serviceWithServiceContractAttribute = wcfServiceConcreteType.GetInterfaces()
                .Select(t => new { t, serviceAttr = t.GetCustomAttributes(_serviceModelAttribute, inherit: true) })
                .Where(a => a.serviceAttr != null && a.serviceAttr.Length > 0);
            // Interfaces marked with GeneratedCodeAttribute, such as generated client proxies, are
            // excluded even if they carry a service contract.
            var interfacesWithoutGeneratedCodeAttributes = serviceWithServiceContractAttribute
                .Select(a => new { a, generatedCodeAttr = a.t.GetCustomAttributes(_generatedCodeAttribute, inherit: true) })
                .Where(a => a.generatedCodeAttr != null && a.generatedCodeAttr.Length == 0)
                .Select(a => a.a.t);
            foreach (var wcfInterface in interfacesWithoutGeneratedCodeAttributes)
            {

                // Only public instance methods with OperationContractAttribute are returned; other
                // interface members are skipped.
                var methodsWithOperationAttributes = wcfInterface.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Select(m => new { m, operationAttr = m.GetCustomAttributes(_operationContractAttribute, inherit: true) })
                    .Where(a => a.operationAttr != null && a.operationAttr.Length > 0)
                    .Select(a => a.m);
                foreach (var method in methodsWithOperationAttributes)
                {
                    // Lazily yielded: reflection runs only when the caller enumerates, and again
                    // on each enumeration.
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Check for wrapper object created by Unity for SharePoint.
        /// The wrapper is a public object that contains the desired object.
        /// The caller will know the instance of the wrapper but not its name.
        /// So we find the wrapped object using reflection and return it.
        /// </summary>
        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("serviceType")]
        public static Type? GetTypeWithoutUnityWrapper(Type? serviceType)
        {
            if (serviceType == null)
            {
                return null;
            }

            // Loops because wrappers can nest; it stops at a type with no base type, so a wrapper
            // without a base is returned unchanged.
            while (serviceType.FullName.StartsWith("DynamicModule.ns.Wrapped_") && serviceType.BaseType != null)
            {
                // The private "target" field's declared type is taken as the wrapped service type;
                // without that field, the base type is tried next.
                var member = serviceType.GetField("target", BindingFlags.NonPublic | BindingFlags.Instance);
                if (member != null)
                {
                    serviceType = member.FieldType;
                }
                else
                {
                    serviceType = serviceType.BaseType;
                }
            }

            return serviceType;
        }

        static WcfReflectionHelper()
        {
            _serviceModelAttribute = typeof(ServiceContractAttribute);
            _operationContractAttribute = typeof(OperationContractAttribute);
            _generatedCodeAttribute = typeof(GeneratedCodeAttribute);
        }

        private static readonly Type _serviceModelAttribute;
        private static readonly Type _operationContractAttribute;
        private static readonly Type _generatedCodeAttribute;
    }
}
