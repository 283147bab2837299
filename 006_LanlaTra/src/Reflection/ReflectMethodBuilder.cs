using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// Wraps one reflected method so it can be called as a delegate on the instance held by the
    /// builder.
    /// </summary>
    public class ReflectMethodBuilder
    {
        readonly MethodInfo m_info;
        readonly ReflectBuilder m_builder;

        public ReflectMethodBuilder(MethodInfo info, ReflectBuilder builder)
        {
            m_info = info;
            m_builder = builder;
        }

        public Func<object[], TReturn> BuildDelegateWithParameters<TReturn>(Func<object, TReturn> converter = null)
        {
            // must at least be able to bind an instance before even building a delegate
            // also check for the method info itself since there is nothing to do otherwise
            if (m_info == null || !m_builder.CanBind)
            {
                return null;
            }

            // this is to handle the case of object types which are more raw to start with
            converter ??= x => (TReturn) x;

            // Each call invokes the method on whatever the builder's Instance is at call time, not
            // when the delegate was built.
            Func<object[], TReturn> fullyBoundMethodInvoker = invokeParameters =>
            {
                var result = m_info.Invoke(m_builder.Instance, invokeParameters);

                // A null result skips the converter and yields default(TReturn), so converters
                // never receive null.
                return result != null ? converter(result) : default;
            };

            return fullyBoundMethodInvoker;
        }

        public Func<TReturn> BuildDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            var defaultInvoker = BuildDelegateWithParameters(converter);

            if (defaultInvoker == null)
            {
                return null;
            }

            // Binds an empty argument array, so this only fits methods that take no parameters.
            TReturn Invoke() => defaultInvoker(Array.Empty<object>());

            return Invoke;
        }
    }
}
