/*
 * Immutable description of one Azure Functions entry point: the function name, the declaring type
 * and method, the ordered parameter names, trigger information and the hosting model. Parameter
 * names are copied into an array, so later changes to the source sequence have no effect. Id is
 * fixed as the type's string form, a dot and the method name.
 */
namespace LanlaTra.Framework.AzureFunctions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class EntryPoint : IEntryPoint
    {
        public string FunctionName { get; }

        /// <summary>
        /// The type that declares the entry point method.
        /// </summary>
        public Type Type { get; }

        public string Id { get; }

        public string TypeFullName { get; init; }

        public string MethodName { get; }

        public string[] MethodParameterNames { get; }

        public ITriggerInfo TriggerInfo { get; }

        public bool IsInProcess { get; }

        public bool IsIsolatedProcess => !IsInProcess;

        public EntryPoint(
            string functionName,
            Type type,
            string methodName,
            IEnumerable<string> methodParameterNames,
            ITriggerInfo triggerInfo,
            bool isInProcess)
        {
            FunctionName = functionName;
            Type = type;
            // Uses the type's string form, which a null type turns into an empty string.
            TypeFullName = $"{type}";
            MethodName = methodName;
            MethodParameterNames = methodParameterNames.ToArray();
            TriggerInfo = triggerInfo;
            IsInProcess = isInProcess;

            // For type "A.B" and method "Run" this gives "A.B.Run"; Id is computed once here, so
            // setting TypeFullName later through init does not change it.
            Id = TypeFullName + "." + MethodName;
        }
    }
}
