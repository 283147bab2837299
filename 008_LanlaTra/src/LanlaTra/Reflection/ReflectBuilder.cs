using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// Primary class for performing reflection operations. Has to primary purpose of creating builders for
    /// property/method reflection operations.
    /// </summary>
    public class ReflectBuilder
    {
        /// <summary>
        /// The underlying object that is targeted for reflection
        /// </summary>
        public object Instance { get; }
        
        /// <summary>
        /// The type of the underlying object
        /// </summary>
        public Type Type { get; }
        
        /// <summary>
        /// Guard against type names not being the target type
        /// </summary>
        public bool CanBind { get; }

        /// <summary>
        /// Create a builder to get a handle on a property.  These are created lazily and the property is not accessed
        /// </summary>
        /// <param name="name">Name of the property</param>
        /// <param name="bindingFlags">Binding flags for instance, private/public, etc.</param>
        /// <returns></returns>
        public ReflectPropertyBuilder ForProperty(string name, BindingFlags bindingFlags)
        {
            // Type.GetProperty returns null when nothing matches, and the property builder then
            // hands back null delegates. It throws AmbiguousMatchException when several properties
            // match.
            return new ReflectPropertyBuilder(this.Type.GetProperty(name, bindingFlags), this);
        }

        /// <summary>
        /// Create a builder to get a handle on a method.  These are created lazily and the method is not accessed
        /// </summary>
        /// <param name="name">Name of the method</param>
        /// <param name="bindingFlags">Binding flags for instance, private/public, etc.</param>
        /// <returns></returns>
        public ReflectMethodBuilder ForMethod(string name, BindingFlags bindingFlags)
        {
            // A missing method gives null method info. Overloads with the same name make GetMethod
            // throw AmbiguousMatchException.
            return new ReflectMethodBuilder(this.Type.GetMethod(name, bindingFlags), this);
        }

        /// <summary>
        /// Create a builder to get a handle on a field.  These are created lazily and the field is not accessed
        /// </summary>
        /// <param name="name">Name of the field</param>
        /// <param name="bindingFlags">Binding flags for instance, private/public, etc.</param>
        /// <returns></returns>
        public ReflectFieldBuilder ForField(string name, BindingFlags bindingFlags)
        {
            // A missing field gives null, and later delegate builders return null.
            return new ReflectFieldBuilder(this.Type.GetField(name, bindingFlags), this);
        }

        /// <summary>
        /// Constructor used by the <see cref="Reflect"/> factory methods
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="type"></param>
        /// <param name="canBind"></param>
        public ReflectBuilder(object instance, Type type, bool canBind)
        {
            this.Instance = instance;
            this.Type = type;
            // CanBind is fixed at construction. Every delegate builder refuses to produce a
            // delegate when it is false.
            this.CanBind = canBind;
        }
    }
}
