using System;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// Class for reflecting methodInfo.
    /// </summary>
    public class ReflectMethodBuilder
    {
        private readonly MethodInfo _info;
        private readonly ReflectBuilder _builder;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReflectMethodBuilder"/> class.
        /// </summary>
        /// <param name="info">Reflected MethodInfo.</param>
        /// <param name="builder">Builder for reflecting method.</param>
        public ReflectMethodBuilder(MethodInfo info, ReflectBuilder builder)
        {
            _info = info;
            _builder = builder;
        }

        /// <summary>
        /// Builds a delegate that invokes a method and converts the result from object using a factory function.
        /// </summary>
        /// <typeparam name="TReturn">The final type of the return value.</typeparam>
        /// <param name="converter">A function to convert the original result into the desired type.</param>
        /// <returns>A delegate to invoke the method.</returns>
        public Func<object[], TReturn> BuildDelegateWithParameters<TReturn>(Func<object, TReturn> converter = null)
        {
            // A missing method or an unbindable builder yields a null delegate rather than one
            // that would fail on every call, so callers must check for null.
            if (_info is null || !_builder.CanBind)
            {
                return null;
            }

            if (converter is null)
            {
                // The default converter is a plain cast, so a result of another type throws
                // InvalidCastException when the delegate is invoked, not when it is built.
                converter = (x) => (TReturn)x;
            }

            TReturn InvokeFunc(object[] invokeParameters)
            {
                var result = _info.Invoke(_builder.Instance, invokeParameters);
                // A null result, including the null returned by a void method, skips the converter
                // and gives default(TReturn).
                if (result is object o)
                {
                    return converter.Invoke(o);
                }

                return default;
            }

            return InvokeFunc;
        }

        /// <summary>
        /// Builds a delegate that passes the reflected instance and converts the result from object using a factory
        /// function.
        /// </summary>
        /// <typeparam name="TReturn">The final type of the return value.</typeparam>
        /// <param name="converter">A function to convert the original result into the desired type.</param>
        /// <returns>A delegate to invoke the method.</returns>
        public Func<TReturn> BuildDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            var defaultInvoker = BuildDelegateWithParameters(converter);

            if (defaultInvoker is null)
            {
                return null;
            }

            TReturn MethodCallFunc()
            {
                // Only methods without parameters fit this wrapper; passing an empty array to a
                // method that takes parameters fails in Invoke.
                return defaultInvoker(Array.Empty<object>());
            }

            return MethodCallFunc;
        }
    }
}
