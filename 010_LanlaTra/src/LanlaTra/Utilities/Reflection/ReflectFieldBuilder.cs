using System;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection
{
    public class ReflectFieldBuilder
    {
        private readonly FieldInfo _info;
        private readonly ReflectBuilder _builder;

        public ReflectFieldBuilder(FieldInfo info, ReflectBuilder builder)
        {
            _info = info;
            _builder = builder;
        }

        /// <param name="converter">A conversion function to apply the value to when returning. The value is not converted if this argument is not specified.</param>
        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            // A missing field or failed type check yields a null delegate instead of throwing.
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            if (converter == null)
            {
                // The default converter is a plain cast and throws at call time on a type
                // mismatch.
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

                // A null field value bypasses the converter and yields default(TReturn).
                return default;
            };
        }

        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            // Writes to the instance captured in the builder when the delegate runs.
            return (x) => _info.SetValue(_builder.Instance, x);
        }
    }
}
