using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Utilities.Reflection
{
    public static class Reflect
    {
        /// <summary>
        /// Throws on a null instance because GetType is called on it; a name mismatch still returns
        /// a builder, but with CanBind false.
        /// </summary>
        public static ReflectBuilder OnInstance(object instance, string assertType)
        {
            return new ReflectBuilder(instance, instance.GetType(), instance.GetType().FullName == assertType);
        }

        public static ReflectBuilder OnInstanceSkipTypeCheck(object instance)
        {
            // Always allows binding regardless of the runtime type, so member lookups must
            // tolerate whatever type arrives.
            return new ReflectBuilder(instance, instance.GetType(), true);
        }

        public static ReflectBuilder OnInterfaceInstance(object instance, string assertType)
        {
            // Matches by interface name, so any class implementing the named interface can bind.
            return new ReflectBuilder(instance, instance.GetType(), instance.GetType().GetInterface(assertType) != null);
        }


        /// <summary>
        /// <para>
        /// Unlike <see cref="OnInterfaceInstance"/>, this type extends all the way up the object hierarchy to determine 
        /// whether the instance type inherits a class with the given type name.
        /// </para>
        /// This is so, for example, you can build a property builder (eg. MyMethod.BuildGetValueDelegate()) on a base class
        /// that derived instances might be using at runtime, instead of the specific type.
        /// </summary>
        public static ReflectBuilder OnDerivedInstance(object instance, string assertType)
            => new ReflectBuilder(instance, instance.GetType(), GetInheritanceHierarchy(instance.GetType()).Any(x => x.FullName == assertType));

        /// <summary>
        /// No instance is held, so only static members will bind usefully through this builder.
        /// </summary>
        public static ReflectBuilder OnStatic(Type type, string assertType)
        {
            return new ReflectBuilder(null, type, type.FullName == assertType);
        }

        /// <summary>
        /// From the given <see cref="Type"/>, outputs it and recursively all the base classes with the <see cref="Type.BaseType"/> property.
        /// </summary>
        /// <param name="type">The current iteration of the type to output. Changes the next iterations to the <see cref="Type.BaseType"/> of itself.</param>
        /// <returns>Every type in this type's inheritance hierarchy, not including interfaces.</returns>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {   
            // Ends after System.Object, whose BaseType is null; interfaces are never yielded.
            while (type != null)
            {
                yield return type;
                type = type.BaseType;
            }
        }
    }
}
