using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using LanlaTra.Utilities.Reflection.AzureFunctions;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Base of the invoker type FunctionInvokerFactory emits: the emitted overrides of the host's
    /// invoker members call the *Impl members, which forward to the host's own invoker and run the
    /// start and end callbacks around each invoke.
    /// </summary>
    public class FunctionInvokerWrapper
    {
        private readonly IFunctionInvokerAccessor _innerInvoker;
        private readonly MethodInfo _method;
        private readonly AzureFunctionsRequestStart _startCallback;
        private readonly AzureFunctionsRequestEnd _endCallback;

        protected FunctionInvokerWrapper(object innerInvoker, MethodInfo method, AzureFunctionsRequestStart startCallback, AzureFunctionsRequestEnd endCallback)
        {
            _innerInvoker = new FunctionInvokerAccessor(innerInvoker);
            _method = method;
            _startCallback = startCallback;
            _endCallback = endCallback;
        }

        public object CreateInstanceImpl() => _innerInvoker.CreateInstance();

        /// <summary>
        /// Takes the host's IFunctionInstanceEx, whose type the agent does not reference.
        /// </summary>
        public object CreateInstanceImpl(object functionInstance) => _innerInvoker.CreateInstance(functionInstance);

        public IReadOnlyList<string> ParameterNamesImpl => _innerInvoker.ParameterNames;

        /// <summary>
        /// The end callback runs also when the function throws; the exception then goes on to the
        /// host.
        /// </summary>
        public async Task<object> InvokeAsyncImpl(object instance, object[] arguments)
        {
            await _startCallback(_method, instance, arguments);
            object returnValue = null;
            try
            {
                returnValue = await _innerInvoker.InvokeAsync(instance, arguments);
            }
            finally
            {
                await _endCallback(_method, instance, arguments, returnValue);
            }
            return returnValue;
        }
    }
}
