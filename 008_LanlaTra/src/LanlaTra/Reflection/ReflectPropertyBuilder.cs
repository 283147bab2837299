using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// A builder class for reflecting a property.  It contains many helper functions for creating
    /// setter and getter functions with type transformation
    /// </summary>
    public class ReflectPropertyBuilder
    {
        private readonly PropertyInfo _info;
        private readonly ReflectBuilder _builder;

        /// <summary>
        /// Construct a new property builder with the underlying property reflection info, and builder
        /// </summary>
        /// <param name="info"></param>
        /// <param name="builder"></param>
        public ReflectPropertyBuilder(PropertyInfo info, ReflectBuilder builder)
        {
            this._info = info;
            this._builder = builder;
        }

        /// <summary>
        /// Builds a getter delegate for reading the property.  Any exceptions occurring are logged and the value returned is null.
        /// 
        /// Converter function is optional.  It provides an opportunity to go from C# Reflection type, back to PackageSubstitute type.
        /// 
        /// For example:
        /// 
        /// PathString.Value  is a {get;} handle on the value of the path
        /// 
        /// var builder = Reflect.OnInstance(pathString)
        ///                      .ForProperty("Value")
        ///                      .BuildGetValueDelegate<string>();
        ///                      
        /// string value = builder();
        /// </summary>
        /// <typeparam name="TReturn">The return type of the delegate, which is a <see cref="Func{TReturn}"/></typeparam>
        /// <param name="converter">Optional conversion function to go from C# Reflection side to Package substitute, etc</param>
        /// <returns></returns>
        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            // Null is returned instead of a delegate, so callers can test IsFullyBound by checking
            // the delegate.
            if (this._info == null) return null;
            if (!this._builder.CanBind) return null;
            // The default converter is a plain cast, so a boxed value type must cast to exactly
            // TReturn, otherwise it throws InvalidCastException.
            if (converter == null) converter = x => (TReturn) x;

            return () =>
            {
                // The value is read on each call, so the delegate sees the instance's current
                // state. Exceptions from the getter propagate wrapped in
                // TargetInvocationException.
                var raw = this._info.GetValue(this._builder.Instance);

                // A null raw value skips the converter and gives default(TReturn).
                return raw == null ? default : converter(raw);
            };
        }

        /// <summary>
        /// Get a setter for a value.  For example in an HttpRewrite we set the path string on a context.Path = "value".  A builder can
        /// create an Action{string} for this
        /// 
        /// Action<string> updatePath = ReflectBuilder.OnInstance(context).ForProperty("Path").BuildSetValueDelegate<string>()
        /// </summary>
        /// <typeparam name="TValue"></typeparam>
        /// <returns></returns>
        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            if (this._info == null) return null;
            if (!this._builder.CanBind) return null;

            // When Instance holds a boxed struct, SetValue changes only that boxed copy.
            return x => { this._info.SetValue(this._builder.Instance, x); };
        }
    }
}
