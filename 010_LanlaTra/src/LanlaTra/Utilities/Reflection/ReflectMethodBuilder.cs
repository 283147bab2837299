using System;

namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    ///     Represents the means to configure a reflected method.
    /// </summary>
    public class ReflectMethodBuilder
    {
        /// <summary>
        ///     The underlying reflection component.
        /// </summary>
        private readonly System.Reflection.MethodInfo _info;

        /// <summary>
        ///     The associated reflection builder.
        /// </summary>
        private readonly ReflectBuilder _builder;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReflectMethodBuilder" /> class.
        /// </summary>
        /// <param name="info">The reflected method.</param>
        /// <param name="builder">The associated reflection builder.</param>
        public ReflectMethodBuilder(System.Reflection.MethodInfo info, ReflectBuilder builder)
        {
            _info = info;
            _builder = builder;
        }

        /// <summary>
        ///     Builds a delegate that invokes the method with the given parameters.
        /// </summary>
        /// <typeparam name="TReturn">The return-type of the encapsulated method.</typeparam>
        /// <param name="converter">The converter.</param>
        /// <returns></returns>
        public Func<object[], TReturn> BuildDelegateWithParameters<TReturn>(Func<object, TReturn> converter = null)
        {
            // A missing method yields no delegate at all, so callers can tell "unbound" apart from
            // "returned null" by the null delegate.
            if (_info == null)
            {
                return null;
            }

            // Checked once when the delegate is built, not on each call; the instance used later
            // is whatever the builder holds at invoke time.
            if (!_builder.CanBind)
            {
                return null;
            }

            if (converter == null)
            {
                // Without a converter the result is cast directly, so a result of another type
                // throws InvalidCastException from inside the delegate.
                converter = x => (TReturn)x;
            }

            return (invokeParameters) => 
            {
                // Exceptions thrown by the reflected method surface from Invoke and are not caught
                // here.
                var result = _info.Invoke(_builder.Instance, invokeParameters);
                // A null result skips the converter, so a converter never sees null and the caller
                // gets default(TReturn).
                if (result == null)
                {
                    return default;
                }
                else
                {
                    return converter(result);
                }
            };
        }

        /// <summary>
        ///     Builds the delegate.
        /// </summary>
        /// <typeparam name="TReturn">The return-type of the encapsulated method.</typeparam>
        /// <param name="converter">The converter.</param>
        /// <returns></returns>
        public Func<TReturn> BuildDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            var defaultInvoker = this.BuildDelegateWithParameters(converter);
            if (defaultInvoker == null)
            {
                return null;
            }

            // Passes an empty argument array, so this only suits methods that take no parameters.
            return () => defaultInvoker(Array.Empty<object>());
        }
    }
}
