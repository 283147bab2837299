/*
 * Reads the InvokeParameters array from a WebJobs FunctionExecutor+ParameterHelper object through
 * a getter built by reflection. The getter is bound only when the helper can bind the object to
 * that nested type; otherwise InvokeParameters reads as null.
 */
using System;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    public class ParameterHelperAccessor : IParameterHelperAccessor
    {
        private readonly Func<object?[]?>? _invokeParametersPropertyDelegate;

        public bool IsFullyBound => Instance != null && _invokeParametersPropertyDelegate != null;

        public object? Instance { get; set; }

        public object?[]? InvokeParameters => _invokeParametersPropertyDelegate?.Invoke();

        public ParameterHelperAccessor(object? instance)
        {
            Instance = instance;
            var reflect = Reflect.OnInstance(Instance, "Microsoft.Azure.WebJobs.Host.Executors.FunctionExecutor+ParameterHelper");
            if (reflect.CanBind)
            {
                _invokeParametersPropertyDelegate = reflect.ForProperty("InvokeParameters", BindingFlags.Public | BindingFlags.Instance).BuildGetValueDelegate<object[]?>(o =>
                {
                    // Any value that is not an object array throws here instead of being returned
                    // to callers.
                    if (!(o is object[] objectArray))
                    {
                        throw new Exception("Object was not of type 'object[]' when binding Microsoft.Azure.WebJobs.Host.Executors.FunctionExecutor+ParameterHelper.InvokeParameters.");
                    }
                    // A shallow copy is returned on each read, so replacing entries in the result
                    // does not change the helper's own array, though the argument objects
                    // themselves are shared.
                    var copyOfParameters = new object[objectArray.Length];
                    Array.Copy(objectArray, copyOfParameters, copyOfParameters.Length);
                    return copyOfParameters;
                });
            }
        }
    }
}
