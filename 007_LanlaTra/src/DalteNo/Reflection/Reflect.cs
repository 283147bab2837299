using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalteNo.Reflection
{
    public static class Reflect
    {
        /// <summary>
        /// Create an object that will be used to reflect on a type for access to some of its members.
        /// </summary>
        /// <param name="instance">instance of the type to reflect on.</param>
        /// <param name="assertType">the type name is asserted to the instances type name to ensure validity.</param>
        /// <returns>An object used to reflect on a type for access to some of its members.</returns>
        public static ReflectBuilder OnInstance(object instance, String assertType)
        {
            // The assertion is an exact full-name match on the runtime type, so a subclass of the
            // named type fails the check; a null instance throws here.
            return new ReflectBuilder() { Instance = instance, Type = instance.GetType(), CanBind = instance.GetType().FullName == assertType };
        }

        /// <summary>
        /// Create an object that will be used to reflect on a type for access to some of its members.
        /// </summary>
        /// <param name="instance">instance of the type to reflect on.</param>
        /// <returns>An object used to reflect on a type for access to some of its members.</returns>
        public static ReflectBuilder OnInstanceSkipTypeCheck(object instance)
        {
            // CanBind is always true, so delegates are built for whatever runtime type the
            // instance has.
            return new ReflectBuilder() { Instance = instance, Type = instance.GetType(), CanBind = true };
        }

        /// <summary>
        /// Create an object that will be used to reflect on an interface implementation for access to some of its members.
        /// </summary>
        /// <param name="instance">instance of the type to reflect on.</param>
        /// <param name="assertType">the interface type name is asserted to the instances type name to ensure validity.</param>
        /// <returns>An object used to reflect on an interface for access to some of its members.</returns>
        public static ReflectBuilder OnInterfaceInstance(object instance, String assertType)
        {
            // GetInterface looks the interface up by name on the runtime type, so any
            // implementation, direct or inherited, passes.
            return new ReflectBuilder() { Instance = instance, Type = instance.GetType(), CanBind = (instance.GetType().GetInterface(assertType) != null) };
        }

        /// <summary>
        /// Create an object that will be used to reflect on a type derived from a base class for access to some of its members.
        /// </summary>
        /// <param name="instance">instance of the type to reflect on.</param>
        /// <param name="assertType">ensure that this instance is derived from this assert type.</param>
        /// <returns>An object used to reflect on a derived instance for access to some of its members.</returns>
        public static ReflectBuilder OnDerivedInstance(object instance, String assertType)
        {
            // Matches the runtime type itself or any of its base classes by full name; interfaces
            // are not checked.
            return new ReflectBuilder() { Instance = instance, Type = instance.GetType(), CanBind = GetInheritanceHierarchy(instance.GetType()).Any(x => x.FullName == assertType) };
        }

        /// <summary>
        /// Create an object that will be used to reflect on a type for access to some of its members.
        /// </summary>
        /// <param name="type">the type to reflect on.</param>
        /// <param name="assertType">the type name is asserted to the instances type name to ensure validity.</param>
        /// <returns>An object used to reflect on a static type for access to some of its members.</returns>
        public static ReflectBuilder OnStatic(Type type, String assertType)
        {
            // Instance stays null, so the built delegates only work for static members.
            return new ReflectBuilder() { Instance = null, Type = type, CanBind = type.FullName == assertType };
        }

        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            // Yields the type first and then each base type up to System.Object, where BaseType is
            // null.
            for (Type current = type; current != null; current = current.BaseType)
                yield return current;
        }
    }

    /// <summary>
    /// Object used to generically reflect on types for access to some of its members.
    /// </summary>
    public class ReflectBuilder
    {
        /// <summary>
        /// Get/Set the instance of this type to reflect on.
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// Get/Set the type definition to reflect on.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// Determines if we can bind to the provided instance/type.
        /// </summary>
        public bool CanBind { get; set; }

        /// <summary>
        /// Reflect on this object for the provided property.
        /// </summary>
        /// <param name="name">the property name.</param>
        /// <param name="bindingFlags">the binding access flags.</param>
        /// <returns>The property builder.</returns>
        public ReflectPropertyBuilder ForProperty(string name, BindingFlags bindingFlags)
        {
            // GetProperty returns null when no match exists; the builders turn that into a null
            // delegate instead of throwing.
            return new ReflectPropertyBuilder(Type.GetProperty(name, bindingFlags), this);
        }

        /// <summary>
        /// Reflect on this object for the provided method.
        /// </summary>
        /// <param name="name">the method name.</param>
        /// <param name="bindingFlags">the binding access flags.</param>
        /// <returns>The method builder.</returns>
        public ReflectMethodBuilder ForMethod(string name, BindingFlags bindingFlags)
        {
            // GetMethod throws AmbiguousMatchException when several overloads match the name and
            // flags.
            return new ReflectMethodBuilder(Type.GetMethod(name, bindingFlags), this);
        }

        /// <summary>
        /// Reflect on this object for the provided field.
        /// </summary>
        /// <param name="name">the field name.</param>
        /// <param name="bindingFlags">the binding access flags.</param>
        /// <returns>The field builder.</returns>
        public ReflectFieldBuilder ForField(string name, BindingFlags bindingFlags)
        {
            return new ReflectFieldBuilder(Type.GetField(name, bindingFlags), this);
        }
    }

    /// <summary>Object used to generically reflect on types for access to some of its property members.</summary>
    public class ReflectPropertyBuilder
    {
        private readonly PropertyInfo _info;
        private readonly ReflectBuilder _builder;

        public ReflectPropertyBuilder(PropertyInfo info, ReflectBuilder builder)
        {
            _info = info;
            _builder = builder;
        }

        /// <summary>
        /// Create a delegate used for getting the property value.
        /// </summary>
        /// <typeparam name="TReturn">the return type.</typeparam>
        /// <param name="converter">the optional return value converter if necessary.</param>
        /// <returns>A delegate used for getting the property value.</returns>
        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            // A null delegate means the member was not found or the type check failed, and callers
            // must test for it.
            if (_info == null || !_builder.CanBind)
                return null;

            if (converter == null)
                converter = x => (TReturn)x;

            return () =>
            {
                var value = _info.GetValue(_builder.Instance);
                // A null value skips the converter and returns default(TReturn), for example 0 for
                // int.
                if (value != null)
                    return converter(value);
                return default(TReturn);
            };
        }

        /// <summary>
        /// Create a delegate used for setting the property value.
        /// </summary>
        /// <typeparam name="TValue">the value type.</typeparam>
        /// <returns>A delegate used for setting the property value.</returns>
        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            if (_info == null || !_builder.CanBind)
                return null;
            // No type check is done here; a value of the wrong type fails inside SetValue when the
            // delegate is called.
            return x => _info.SetValue(_builder.Instance, x);
        }
    }

    /// <summary>Object used to generically reflect on types for access to some of its field members.</summary>
    public class ReflectFieldBuilder
    {
        private readonly FieldInfo _info;
        private readonly ReflectBuilder _builder;

        public ReflectFieldBuilder(FieldInfo info, ReflectBuilder builder)
        {
            _info = info;
            _builder = builder;
        }

        /// <summary>
        /// Create a delegate used for getting the field value.
        /// </summary>
        /// <typeparam name="TReturn">the return type.</typeparam>
        /// <param name="converter">the optional return value converter if necessary.</param>
        /// <returns>A delegate used for getting the field value.</returns>
        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            // Returns null for a missing field or a failed type check, the same as the property
            // builder.
            if (_info == null || !_builder.CanBind)
                return null;

            if (converter == null)
                converter = x => (TReturn)x;

            return () =>
            {
                // The field is read on each call, never cached, so the delegate always sees its
                // current value.
                var value = _info.GetValue(_builder.Instance);
                if (value != null)
                    return converter(value);
                return default(TReturn);
            };
        }

        /// <summary>
        /// Create a delegate used for setting the field value.
        /// </summary>
        /// <typeparam name="TValue">the value type.</typeparam>
        /// <returns>A delegate used for setting the field value.</returns>
        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            // A readonly field on a reference type can still be set through reflection, so this
            // delegate does not refuse it.
            if (_info == null || !_builder.CanBind)
                return null;
            return x => _info.SetValue(_builder.Instance, x);
        }
    }

    /// <summary>Object used to generically reflect on types for access to some of its method members.</summary>
    public class ReflectMethodBuilder
    {
        private readonly MethodInfo _info;
        private readonly ReflectBuilder _builder;

        public ReflectMethodBuilder(MethodInfo info, ReflectBuilder builder)
        {
            _info = info;
            _builder = builder;
        }

        /// <summary>
        /// Create a delegate used for invoking the method and retrieving its return value.
        /// </summary>
        /// <typeparam name="TReturn">the return type.</typeparam>
        /// <returns>A delegate used for invoking the method and retrieving its return value.</returns>
        public Func<object[], TReturn> BuildDelegateWithParameters<TReturn>(Func<object, TReturn> converter = null)
        {
            // Returns null for a missing method or a failed type check, so callers need no try
            // block to probe for a member.
            if (_info == null || !_builder.CanBind)
                return null;

            if (converter == null)
                converter = x => (TReturn)x;

            return (invokeParameters) =>
            {
                // Exceptions thrown by the target method reach the caller wrapped in
                // TargetInvocationException.
                var value = _info.Invoke(_builder.Instance, invokeParameters);
                // A void method returns null from Invoke, so the delegate gives default(TReturn)
                // for it.
                if (value != null)
                    return converter(value);
                return default(TReturn);
            };
        }

        /// <summary>
        /// Create a delegate used for invoking the method and retrieving its return value.
        /// </summary>
        /// <typeparam name="TReturn">the return type.</typeparam>
        /// <returns>A delegate used for invoking the method and retrieving its return value.</returns>
        public Func<TReturn> BuildDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            var defaultInvoker = BuildDelegateWithParameters<TReturn>(converter);
            if (defaultInvoker == null)
                return null;

            // Passes an empty argument array, so this only suits methods that take no parameters;
            // any other count throws TargetParameterCountException.
            return () => defaultInvoker(new object[0]);
        }
    }
}
