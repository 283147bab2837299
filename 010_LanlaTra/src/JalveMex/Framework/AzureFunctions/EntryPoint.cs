using System.Collections.Generic;
using System.Linq;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Represents an Azure Functions entry point.
    /// </summary>
    /// <seealso cref="IEntryPoint" />
    public class EntryPoint : IEntryPoint
    {
        /// <summary>
        /// Gets the Azure Function entry point name.
        /// </summary>
        public string FunctionName { get; }

        /// <summary>
        /// Gets the Id of the Azure Functions entry point.
        /// </summary>
        /// <remarks>
        /// -The Id is the type full name along with the method name: '{TypeFullName}.{MethodName}'.
        /// </remarks>
        public string Id { get; }

        /// <summary>
        /// Gets the full name of the entry point type.
        /// </summary>
        /// <remarks>
        /// -Typically this is a type with a name similar to *.Functions.Function1.
        /// </remarks>
        public string TypeFullName { get; }

        /// <summary>
        /// Gets the name of the entry point method.
        /// </summary>
        public string MethodName { get; }

        /// <summary>
        /// Gets the names of the entry point method parameters (if any are present).
        /// </summary>
        public string[] MethodParameterNames { get; }

        /// <summary>
        /// Gets the entry point trigger info.
        /// </summary>
        /// <remarks>
        /// This is provided b/c we want to know the trigger type when deciding which sensor to use.
        /// </remarks>
        public ITriggerInfo TriggerInfo { get; }

        /// <summary>
        /// Gets a value indicating whether the entry point is for an in process function.
        /// </summary>
        /// <remarks>Otherwise the entry point is for an isolate process function.</remarks>
        /// <value><c>true</c> if this instance is in process; otherwise, <c>false</c>.</value>
        public bool IsInProcess { get; }

        /// <summary>
        /// Only two hosting models exist here, so isolated is defined as simply not in process.
        /// </summary>
        public bool IsIsolatedProcess => !IsInProcess;

        /// <summary>
        /// Initializes a new instance of the <see cref="EntryPoint"/> class.
        /// </summary>
        /// <param name="functionName">The name of the azure function associated with this entry point.</param>
        /// <param name="type">The type containing the entry point method.</param>
        /// <param name="methodName">The entry point method name.</param>
        /// <param name="triggerInfo">The entry point method trigger information.</param>
        /// <param name="isInProcess">if set to <c>true</c> then this entry point is for the in process hosting model.</param>
        public EntryPoint(string functionName, System.Type type, string methodName,
            IEnumerable<string> methodParameterNames, ITriggerInfo triggerInfo, bool isInProcess)
        {
            FunctionName = functionName;
            // Interpolating the type gives its ToString, which for a plain type is the full name
            // but includes generic arguments for a closed generic type.
            TypeFullName = $"{type}";
            MethodName = methodName;
            // Copied into an array here, so a null sequence throws at construction.
            MethodParameterNames = methodParameterNames.ToArray();
            IsInProcess = isInProcess;
            // The Id is compared with the function descriptor Id and used as a cache key, so both
            // must follow the same '{TypeFullName}.{MethodName}' form; for example
            // 'App.Functions.Function1' plus 'Run' gives 'App.Functions.Function1.Run'.
            Id = TypeFullName + "." + MethodName;
            this.TriggerInfo = triggerInfo;
        }
    }
}
