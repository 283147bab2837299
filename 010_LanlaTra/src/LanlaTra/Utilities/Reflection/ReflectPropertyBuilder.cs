using System;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection
{
    public class ReflectPropertyBuilder
    {
        private readonly PropertyInfo _info;
        private readonly ReflectBuilder _builder;

        public ReflectPropertyBuilder(PropertyInfo info, ReflectBuilder builder)
        {
            _info = info;
            _builder = builder;
        }

        /// <param name="converter">A conversion function to apply the value to when returning. The value is not converted if this argument is not specified.</param>
        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            // A missing property or failed type check yields a null delegate instead of throwing.
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            if (converter == null)
            {
                // The default converter is a plain cast, so a value of another type throws when
                // the delegate runs, not when it is built.
                converter = (x) => (TReturn)x;
            }

            return () =>
            {
                // The value might be null
                var value = _info.GetValue(_builder.Instance);
                if (value != null)
                {
                    return converter(value);
                }

                // A null property value skips the converter and returns default(TReturn), which is
                // zero or false for value types.
                return default;
            };
        }

        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            // The value is written to the instance captured at build time; for a boxed struct this
            // changes only the boxed copy.
            return (x) => _info.SetValue(_builder.Instance, x);
        }
    }
}
