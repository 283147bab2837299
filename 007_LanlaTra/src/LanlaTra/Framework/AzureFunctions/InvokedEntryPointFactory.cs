/*
 * Builds an InvokedEntryPoint either from a seven-element array supplied by the host or from a
 * MethodInfo and its argument values. In the array form, slot 6 holds the function instance that
 * the provider resolves to an entry point, and slot 1 holds a parameter helper whose
 * InvokeParameters supply the argument values. The entry point is resolved first, so a call that
 * is not a known function returns null before the helper is touched. A wrong array length, null
 * slots, unbound wrappers or mismatched parameter counts throw.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection.AzureFunctions;
using JalveMex.Framework.AzureFunctions;

namespace LanlaTra.Framework.AzureFunctions
{
    public class InvokedEntryPointFactory : IInvokedEntryPointFactory
    {
        private readonly IAzureFunctionsTypeFactory _typeFactory;
        private readonly IEntryPointProvider _entryPointProvider;

        public InvokedEntryPointFactory(IAzureFunctionsTypeFactory typeFactory, IEntryPointProvider entryPointProvider)
        {
            _typeFactory = typeFactory;
            _entryPointProvider = entryPointProvider;
        }

        public IInvokedEntryPoint Create(object[] paramArray)
        {
            // Only indices 1 and 6 are read, but the whole length is checked so a differently
            // shaped array fails here instead of reading the wrong slots.
            const int expectedArrayLength = 7;
            if (paramArray.Length != expectedArrayLength)
            {
                throw new Exception($"Expected parameter array length to be '{expectedArrayLength}', but found '{paramArray.Length}'.");
            }

            IEntryPoint entryPoint = GetEntryPoint(paramArray);
            if (entryPoint == null)
            {
                return null;
            }

            object[] functionParameters = GetFunctionParameters(entryPoint, paramArray);

            return new InvokedEntryPoint(entryPoint, functionParameters);
        }

        /// <summary>
        /// The entry point of the invoked method, with the values the invoker passed; null when the
        /// method is no entry point.
        /// </summary>
        public IInvokedEntryPoint Create(MethodInfo methodInfo, object[] parameters)
        {
            // Null from the provider means the method is not a known entry point; the parameter
            // count is then checked only by the InvokedEntryPoint constructor.
            IEntryPoint entryPoint = _entryPointProvider.GetEntryPoint(methodInfo);
            return entryPoint == null ? null : new InvokedEntryPoint(entryPoint, parameters);
        }

        private IEntryPoint GetEntryPoint(object[] paramArray)
        {
            if (paramArray[6] == null)
            {
                throw new Exception("Parameter for function instance was null.");
            }
            
            return _entryPointProvider.GetEntryPoint(paramArray[6]);
        }

        private object[] GetFunctionParameters(IEntryPoint entryPoint, object[] paramArray)
        {
            if (paramArray[1] == null)
            {
                throw new Exception("Parameter for parameter helper was null.");
            }
            
            IParameterHelperAccessor parameterHelper = _typeFactory.CreateParameterHelper(paramArray[1]);

            switch (parameterHelper)
            {
                case { IsFullyBound: false }:
                    throw new Exception($"ParameterHelper was not fully bound - type: '{paramArray[1]?.GetType()}'.");
            }

            // A null argument list becomes empty, so an entry point with no parameters still
            // passes the count check while one with parameters throws.
            object[] functionParameters = parameterHelper.InvokeParameters ?? new object[0];

            switch (entryPoint.MethodParameterNames.Length)
            {
                // Checking the count here gives a message naming the parameter array; the
                // InvokedEntryPoint constructor repeats the same check.
                case var _ when entryPoint.MethodParameterNames.Length != functionParameters.Length:
                    throw new Exception($"Function parameter count '{entryPoint.MethodParameterNames.Length}' does not match parameter array count '{functionParameters.Length}'.");
            }
            
            return functionParameters;
        }
    }
}
