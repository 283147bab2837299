/*
 * Reflection helpers for WCF services. One lazily enumerates the operation methods a concrete
 * service type exposes through its service-contract interfaces. The other follows wrapper types
 * down to the type they wrap. They share only the cached attribute Type objects and do not call
 * each other.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.WCF
{
    public static class WcfReflectionHelper
    {
        private static readonly Type _serviceModelAttribute = typeof(ServiceContractAttribute);
        private static readonly Type _operationContractAttribute = typeof(OperationContractAttribute);
        private static readonly Type _generatedCodeAttribute = typeof(GeneratedCodeAttribute);

        /// <summary>
        /// Interfaces count only if they carry ServiceContract, inherited lookups included, and
        /// lack GeneratedCode; within each, public instance methods marked OperationContract are
        /// yielded in reflection order.
        /// </summary>
        public static IEnumerable<MethodInfo> GetOperationsInService(Type wcfServiceConcreteType)
        {
            // get all interfaces that have service attribute
            foreach (Type t in wcfServiceConcreteType.GetInterfaces()
                .Select(t => new { t, serviceAttr = t.GetCustomAttributes(_serviceModelAttribute, true) })
                .Where(a => a.serviceAttr != null && a.serviceAttr.Length > 0)
                .Select(a => new { a, generatedCodeAttr = a.t.GetCustomAttributes(_generatedCodeAttribute, true) })
                .Where(a => a.generatedCodeAttr != null && a.generatedCodeAttr.Length == 0)
                .Select(a => a.a.t))
            {
                // now get all methods that have an method attribute
                MethodInfo[] methods = t.GetMethods(BindingFlags.Public | BindingFlags.Instance);
                foreach (MethodInfo m in methods
                    .Select(m => new { m, operationAttr = m.GetCustomAttributes(_operationContractAttribute, true) })
                    .Where(a => a.operationAttr != null && a.operationAttr.Length > 0)
                    .Select(a => a.m))
                {
                    yield return m;
                }
            }
        }

        /// <summary>
        /// Loops until a type's full name lacks the wrapper prefix or it has no base type. Each
        /// pass moves to the type of the private instance field named target if present, otherwise
        /// to the base type. Null input returns null.
        /// </summary>
        [return: NotNullIfNotNull("serviceType")]
        public static Type? GetTypeWithoutUnityWrapper(Type? serviceType)
        {
            // unity may sometimes return us a wrapper around the intended return type
            // in this case we want to unwrap it, and then continue
            while (serviceType != null)
            {
                if (!serviceType.FullName!.StartsWith("DynamicModule.ns.Wrapped_") || serviceType.BaseType == null)
                {
                    return serviceType;
                }

                // Example: a wrapper type with a target field of type X moves to X, which is
                // returned on the next pass because its name lacks the prefix.
                FieldInfo? fieldInfo = serviceType.GetField("target", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fieldInfo != null)
                {
                    serviceType = fieldInfo.FieldType;
                }
                else
                {
                    serviceType = serviceType.BaseType;
                }
            }

            return serviceType;
        }
    }
}
