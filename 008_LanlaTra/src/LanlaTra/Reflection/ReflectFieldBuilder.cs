using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// A builder class for reflecting a field.  It contains many helper functions for creating
    /// setter and getter functions with type transformation
    /// </summary>
    public class ReflectFieldBuilder
    {
        private readonly FieldInfo _info;
        private readonly ReflectBuilder _builder;

        /// <summary>
        /// Construct a new field builder with the underlying field reflection info, and builder
        /// </summary>
        /// <param name="info"></param>
        /// <param name="builder"></param>
        public ReflectFieldBuilder(FieldInfo info, ReflectBuilder builder)
        {
            this._info = info;
            this._builder = builder;
        }

        /// <summary>
        /// Build a function that can return the value of the field.
        /// </summary>
        /// <param name="converter">Converter optional, just provide null if you want no conversion</param>
        /// <typeparam name="TReturn"></typeparam>
        /// <returns></returns>
        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            if (this._info == null) return null;
            if (!this._builder.CanBind) return null;
            // Without a converter the raw object is cast straight to TReturn, which throws on a
            // mismatch.
            if (converter == null) converter = x => (TReturn) x;

            return () =>
            {
                var raw = this._info.GetValue(this._builder.Instance);
                // Null field values give default(TReturn) without calling the converter.
                return raw == null ? default : converter(raw);
            };
        }

        /// <summary>
        /// Build an action that can set the value of the field.
        /// </summary>
        /// <typeparam name="TValue"></typeparam>
        /// <returns></returns>
        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            if (this._info == null) return null;
            if (!this._builder.CanBind) return null;

            // The value is written to the stored Instance. For a boxed struct, only the box
            // changes.
            return x => { this._info.SetValue(this._builder.Instance, x); };
        }
    }
}
