using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// Factory methods for creating a <see cref="ReflectBuilder"/>
    /// </summary>
    public static class Reflect
    {
        /// <summary>
        /// Create a reflect builder object for the object, with an assertion of the type
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="assertType"></param>
        /// <returns></returns>
        public static ReflectBuilder OnInstance(object instance, string assertType)
        {
            // The instance must not be null, since GetType would throw. CanBind needs an exact
            // full-name match with no namespace-less or assembly-qualified form.
            return new ReflectBuilder(instance, instance.GetType(), instance.GetType().FullName == assertType);
        }

        /// <summary>
        /// Create a reflect builder, skipping the type check
        /// This assumes that the accessor knows and has permission to skip the assert type check
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public static ReflectBuilder OnInstanceSkipTypeCheck(object instance)
        {
            // CanBind is always true here, so a missing member is caught later only by a null
            // member info.
            return new ReflectBuilder(instance, instance.GetType(), true);
        }

        /// <summary>
        /// Create a reflect builder for interface check
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="assertType"></param>
        /// <returns></returns>
        public static ReflectBuilder OnInterfaceInstance(object instance, string assertType)
        {
            // GetInterface matches on name, so a namespace-qualified or simple name may be given.
            // It throws AmbiguousMatchException if more than one interface has that name.
            return new ReflectBuilder(instance, instance.GetType(), instance.GetType().GetInterface(assertType) != null);
        }

        /// <summary>
        /// Create a reflect builder for assignment check
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="assertType"></param>
        /// <returns></returns>
        public static ReflectBuilder OnDerivedInstance(object instance, string assertType)
        {
            // This walks the class chain from the runtime type up to System.Object. Interfaces are
            // not included, so assertType must name a class.
            return new ReflectBuilder(instance, instance.GetType(),
                GetInheritanceHierarchy(instance.GetType()).Any(x => x.FullName == assertType));
        }

        /// <summary>
        /// Create a reflect builder for a static type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="assertType"></param>
        /// <returns></returns>
        public static ReflectBuilder OnStatic(Type type, string assertType)
        {
            // There is no instance, so the delegates built from this are only useful for static
            // members. Instance getters would fail when called.
            return new ReflectBuilder(null, type, type.FullName == assertType);
        }

        /// <summary>
        /// Get all types in an objects inheritance hierarchy
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            // The sequence is lazy and stops at the root, where BaseType is null.
            while (type != null)
            {
                yield return type;
                type = type.BaseType;
            }
        }
    }
}
