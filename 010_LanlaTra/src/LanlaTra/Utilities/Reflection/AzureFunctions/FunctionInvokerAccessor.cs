/*
 * Wraps an object implementing the WebJobs IFunctionInvokerEx interface and exposes its
 * CreateInstance overloads, ParameterNames property and InvokeAsync method as delegates built by
 * reflection. The constructor binds these once, only when the reflection helper can bind the
 * object to that interface. Members whose delegate stayed null return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    public class FunctionInvokerAccessor : IFunctionInvokerAccessor
    {
        private readonly Func<object?>? _createInstanceMethod;
        private readonly Func<object?[]?, object?>? _createInstanceExMethod;
        private readonly Func<IReadOnlyList<string>?>? _parameterNamesProperty;
        private readonly Func<object?[], Task<object?>>? _invokeAsyncMethod;

        public bool IsFullyBound => Instance != null && _createInstanceMethod != null && _createInstanceExMethod != null && _parameterNamesProperty != null && _invokeAsyncMethod != null;

        public object? Instance { get; set; }

        public object? CreateInstance() => _createInstanceMethod?.Invoke();

        public object? CreateInstance(object? functionInstance) => _createInstanceExMethod?.Invoke(new object?[] {functionInstance});

        public IReadOnlyList<string>? ParameterNames => _parameterNamesProperty?.Invoke();

        /// <summary>
        /// Returns null when InvokeAsync was not bound or the bound call produced no task;
        /// otherwise awaits the task and returns its result.
        /// </summary>
        public async Task<object?> InvokeAsync(object? instance, object?[]? parameters)
        {
            var returnValue = default(object);
            var invokeMethod = _invokeAsyncMethod;
            if (invokeMethod != null)
            {
                // The target and the argument array are passed as exactly two arguments, so
                // InvokeAsync(x, new[] {a, b}) reaches the underlying method as (x, [a, b]), not
                // as three separate values.
                var invokeTask = invokeMethod(new object?[] { instance, parameters });
                if (invokeTask != null)
                {
                    returnValue = await invokeTask;
                }
            }
            return returnValue;
        }

        public FunctionInvokerAccessor(object? instance)
        {
            Instance = instance;
            var reflect = Reflect.OnInterfaceInstance(Instance, "Microsoft.Azure.WebJobs.Host.Executors.IFunctionInvokerEx");
            if (reflect.CanBind)
            {
                _createInstanceMethod = reflect.ForMethod("CreateInstance", BindingFlags.Public | BindingFlags.Instance, Array.Empty<Type>()).BuildDelegate<object>();

                var typeProvider = new TypeProvider(null!);
                // The one-argument CreateInstance overload is bound only if the
                // IFunctionInstanceEx type can be found by name. If not, CreateInstance(object?)
                // returns null while the other members may still be bound, and IsFullyBound stays
                // false.
                if (typeProvider.TryGetTypeByName("Microsoft.Azure.WebJobs.Host.Executors.IFunctionInstanceEx", out var functionInstanceExType) && functionInstanceExType != null)
                {
                    _createInstanceExMethod = reflect.ForMethod("CreateInstance", BindingFlags.Public | BindingFlags.Instance, new[] {functionInstanceExType.Instance}).BuildDelegateWithParameters<object>();
                }
                _parameterNamesProperty = reflect.ForProperty("ParameterNames", BindingFlags.Public | BindingFlags.Instance).BuildGetValueDelegate<IReadOnlyList<string>>();
                _invokeAsyncMethod = reflect.ForMethod("InvokeAsync", BindingFlags.Public | BindingFlags.Instance).BuildDelegateWithParameters<Task<object>>();
            }
        }
    }
}
