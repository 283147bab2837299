/*
 * Turns a name-based reflection lookup into reusable typed delegates. A Reflect factory captures
 * the target object (or null for static members), its runtime type and a CanBind flag from a
 * type-name check. ReflectBuilder then looks up a property, field or method by name and flags, and
 * hands itself to a matching builder. Each builder returns null instead of a delegate when the
 * member was not found or CanBind is false. The returned closures read ReflectBuilder.Instance at
 * each call, so assigning Instance after building retargets them.
 */
using System;
using System.Linq;
using System.Reflection;
using static System.Linq.Enumerable;

namespace DalteNo.Reflection
{
    /// <summary>
    /// Simplify the building of reflection delegates based on already known types
    /// Reduces the amount of boilerplate validation reflection code by doing it once
    /// and returning a ReflectBuilder class that has search methods on it.
    /// </summary>
    public static class Reflect
    {
        /// <summary>
        /// Binds only on an exact full-name match of the runtime type, such as "A.B.Widget"; an
        /// instance of a subclass of Widget fails, which is the case OnDerivedInstance handles.
        /// </summary>
        public static ReflectBuilder OnInstance(object instance, string assertType)
        {
            return new ReflectBuilder()
            {
                Instance = instance,
                Type = instance.GetType(),
                CanBind = instance.GetType().FullName == assertType
            };
        }

        /// <summary>
        /// Sets CanBind unconditionally, so whether a delegate is built depends only on whether the
        /// member lookup succeeds.
        /// </summary>
        public static ReflectBuilder OnInstanceSkipTypeCheck(object instance)
        {
            return new ReflectBuilder()
            {
                Instance = instance,
                Type = instance.GetType(),
                CanBind = true
            };
        }

        /// <summary>
        /// Binds when the runtime type implements an interface whose name matches assertType, as
        /// resolved by Type.GetInterface.
        /// </summary>
        public static ReflectBuilder OnInterfaceInstance(object instance, string assertType)
        {
            return new ReflectBuilder()
            {
                Instance = instance,
                Type = instance.GetType(),
                CanBind = instance.GetType().GetInterface(assertType) != null
            };
        }

        /// <summary>
        /// Checks the runtime type and every base type: for Derived : Base the sequence is Derived,
        /// Base, System.Object, so assertType "N.Base" binds while an interface name does not.
        /// </summary>
        public static ReflectBuilder OnDerivedInstance(object instance, string assertType)
        {
            return new ReflectBuilder()
            {
                Instance = instance,
                Type = instance.GetType(),
                CanBind = GetInheritanceHierarchy(instance.GetType())
                            .Any(x => x.FullName == assertType)
            };
        }

        /// <summary>
        /// Leaves Instance null so the resulting delegates invoke static members; the type is
        /// supplied directly rather than read from an object.
        /// </summary>
        public static ReflectBuilder OnStatic(Type type, string assertType)
        {
            return new ReflectBuilder()
            {
                Instance = null,
                Type = type,
                CanBind = type.FullName == assertType
            };
        }

        /// <summary>
        /// Yields lazily, so Any stops at the first match; the loop ends once BaseType returns null
        /// past System.Object.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            var currentType = type;
            while (currentType != null)
            {
                yield return currentType;
                currentType = currentType.BaseType;
            }
        }
    }

    public class ReflectBuilder
    {
        public object Instance { get; set; }
        public Type Type { get; set; }
        public bool CanBind { get; set; }

        /// <summary>
        /// A name that is not found gives a null PropertyInfo, which the property builder turns
        /// into null delegates.
        /// </summary>
        public ReflectPropertyBuilder ForProperty(string name, BindingFlags bindingFlags)
        {
            return new ReflectPropertyBuilder(Type.GetProperty(name, bindingFlags), this);
        }

        public ReflectMethodBuilder ForMethod(string name, BindingFlags bindingFlags)
        {
            return new ReflectMethodBuilder(Type.GetMethod(name, bindingFlags), this);
        }

        public ReflectFieldBuilder ForField(string name, BindingFlags bindingFlags)
        {
            return new ReflectFieldBuilder(Type.GetField(name, bindingFlags), this);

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

        /// <summary>
        /// The default converter is a plain cast, which for a boxed value type needs the exact
        /// type: a boxed int read as long throws InvalidCastException when the delegate runs. A
        /// null value yields default(TReturn) without calling the converter.
        /// </summary>
        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            if (converter == null)
            {
                converter = x => (TReturn)x;
            }

            // A failed lookup or bind shows up once, here, as a null delegate rather than at each
            // call.
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            return () =>
            {
                object value = _info.GetValue(_builder.Instance);

                if (value != null)
                {
                    return converter(value);
                }

                return default(TReturn);
            };
        }

        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            return (x) =>
            {
                // Writes to whatever Instance holds at call time, not at build time.
                _info.SetValue(_builder.Instance, x);
            };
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

        /// <summary>
        /// Same conversion rules as the property getter: a cast by default, and default(TReturn)
        /// for a null field value.
        /// </summary>
        public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            if (converter == null)
            {
                converter = x => (TReturn)x;
            }

            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            return () =>
            {
                var value = _info.GetValue(_builder.Instance);

                if (value != null)
                {
                    return converter(value);
                }

                return default;
            };
        }

        public Action<TValue> BuildSetValueDelegate<TValue>()
        {
            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            return (x) =>
            {
                _info.SetValue(_builder.Instance, x);
            };
        }
    }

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
        /// Returns delegate allowing parameter level method invocation, invoke with delegate(new[] { argument if any }).
        /// </summary>
        /// <param name="converter">Optional converter converts object - e.g. events</param>
        /// <returns>Invoker delegate with object[] parameters to invoke method with arguments</returns>
        public Func<object[], TReturn> BuildDelegateWithParameters<TReturn>(Func<object, TReturn> converter = null)
        {
            if (converter == null)
            {
                converter = x => (TReturn)x;
            }

            if (_info == null || !_builder.CanBind)
            {
                return null;
            }

            return (invokeParameters) =>
           {
               // The array length must match the method's parameter count; a void method returns
               // null here and so yields default(TReturn).
               var value = _info.Invoke(_builder.Instance, invokeParameters);

                if (value != null)
                {
                    return converter(value);
                }

                return default;
            };
        }

        /// <summary>
        /// Returns delegate not supporting parameters to the method.
        /// </summary>
        /// <param name="converter">Optional converter converts object - e.g. events</param>
        /// <returns>Invoker delegate with no parameters</returns>
        public Func<TReturn> BuildDelegate<TReturn>(Func<object, TReturn> converter = null)
        {
            // Reuses the parameterized invoker, inheriting its null result on a failed lookup or
            // bind.
            var defaultInvoker = BuildDelegateWithParameters(converter);

            if (defaultInvoker == null)
            {
                return null;
            }

            return () =>
           {
               // Always passes an empty array, so this suits only parameterless methods.
               return defaultInvoker(new object[] { });
           };
        }
    }
}
