using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Reflection
{
    // Simple reflection helper class for reflection on types and instances
    public static class Reflect
    {
        // Call this method to reflect upon an existing instance of an object. Primarily useful for cached objects.
        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public static ReflectBuilder OnInstance(object instance, string assertType)
        {
            // Can we bind? Kind of. We check that the concrete type has the right name, but doesn't check that
            // it has a member of the right name. This is the fastest way to check if we can reflect at all.
            bool canReflect = instance.GetType().FullName == assertType;

            // The builder is returned even when canReflect is false. Its Build methods then return
            // null, so callers must check the result.
            return new(instance, instance.GetType(), canReflect);
        }

        // Just as above, call this method on an instance when you don't need to perform a type check.
        public static ReflectBuilder OnInstanceSkipTypeCheck(object instance)
        {
            // Always binds, so the member lookup is the only guard.
            return new(instance, instance.GetType(), true);
        }

        // Call this method when the instance is an interface.
        public static ReflectBuilder OnInterfaceInstance(object instance, string assertType)
        {
            // Matches an implemented interface by name. GetInterface returns null when nothing
            // matches.
            bool canReflect = instance.GetType().GetInterface(assertType) != null;
            return new(instance, instance.GetType(), canReflect);
        }

        // Call this when the instance is an object derived from a given class anywhere in the class hierarchy.
        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public static ReflectBuilder OnDerivedInstance(object instance, string assertType)
        {
            // Walks from the concrete type up to object, so a match at any base class counts.
            var inheritedClasses = GetInheritanceHierarchy(instance.GetType());
            bool canReflect = inheritedClasses.Any(x => x.FullName == assertType);
            return new(instance, instance.GetType(), canReflect);
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public static ReflectBuilder OnStatic(Type type, string assertType)
        {
            // Are we talking about the correct type?
            bool canReflect = type.FullName == assertType;
            // There is no instance, so only static members will work; instance members get a null
            // target.
            return new(null, type, canReflect);
        }

        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            Type current = type;
            while (current != null)
            {
                yield return current;
                current = current.BaseType;
            }
        }
    }

    public class ReflectBuilder
    {
        public ReflectBuilder(object instance, Type type, bool canBind)
        {
            Instance = instance;
            Type = type;
            CanBind = canBind;
        }

        public object Instance { get; }
        public Type Type { get; }

        // Returns whether or not we can use the builder. 
        public bool CanBind { get; }


        /// <summary>
        /// The name lookup returns null when there is no such member or it is ambiguous. The Build
        /// methods then return null.
        /// </summary>
        public ReflectPropertyBuilder ForProperty(string name, BindingFlags bindingFlags)
        {
            return new(Type.GetProperty(name, bindingFlags), this);
        }

        public ReflectMethodBuilder ForMethod(string name, BindingFlags bindingFlags)
        {
            return new(Type.GetMethod(name, bindingFlags), this);
        }

        public ReflectFieldBuilder ForField(string name, BindingFlags bindingFlags)
        {
            return new(Type.GetField(name, bindingFlags), this);
        }
    }

    public class ReflectPropertyBuilder
    {
        private readonly PropertyInfo _info;
        private readonly ReflectBuilder _builder;

        public ReflectPropertyBuilder(PropertyInfo info, ReflectBuilder builder)
        {
            _info = info;
            _builder = builder;
        }

        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            // The default converter is a direct cast, which throws when the stored value is not a
            // TReturn.
            converter ??= (x) => (TReturn)x;

            return () =>
            {
                var value = _info.GetValue(_builder.Instance);
                // A null value gives default(TReturn) without calling the converter.
                return value is not null
                    ? converter(value)
                    : default;
            };
        }

        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            // Type errors only appear when the delegate is invoked, not when it is built.
            return x => _info.SetValue(_builder.Instance, x);
        }
    }

    public class ReflectFieldBuilder
    {
        private readonly FieldInfo _info;
        private readonly ReflectBuilder _builder;

        public ReflectFieldBuilder(FieldInfo info, ReflectBuilder builder)
        {
            _info = info;
            _builder = builder;
        }

        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            // Default to a direct cast.
            converter ??= (x) => (TReturn)x;

            return () =>
            {
                var value = _info.GetValue(_builder.Instance);
                return value is not null
                    ? converter(value)
                    : default;
            };
        }

        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            // Setting a readonly field this way also goes through, because reflection does not
            // enforce readonly.
            return x => _info.SetValue(_builder.Instance, x);
        }
    }
}
