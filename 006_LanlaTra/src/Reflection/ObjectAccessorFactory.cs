/*
 * Builds accessor objects by reflection. Create first requires the requested type to implement
 * IObjectAccessor, then picks arguments for the first public constructor shaped (object) or
 * (IObjectAccessorFactory, object), and instantiates the type with Activator. If either check
 * fails it logs at debug level and returns null. The generic overload only casts that result.
 */
using DalteNo.Logs;

using NLog;

using System;
using System.Linq;

namespace LanlaTra.Reflection
{
    public class ObjectAccessorFactory : IObjectAccessorFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ObjectAccessorFactory));

        public object Create(Type type, object instance)
        {
            // GetInterfaces lists every interface the type implements, including ones inherited
            // through other interfaces, so implementing IObjectAccessor indirectly also passes.
            if (!type.GetInterfaces().Contains(typeof(IObjectAccessor)))
            {
                Logger.Debug($"Type '{type}' does not implement {nameof(IObjectAccessor)}.");
                return null;
            }

            var arguments = CreateConstructorArgumentArray(type, instance);
            if (arguments == null)
            {
                return null;
            }
            return Activator.CreateInstance(type, arguments);
        }

        public T Create<T>(object instance)
        {
            // A null result casts to null for a reference-type T; for a value-type T the unboxing
            // cast of null throws.
            return (T)Create(typeof(T), instance);
        }

        /// <summary>
        /// Parameter types are compared by full name, so only exact object and
        /// IObjectAccessorFactory parameters match, not subclasses. Constructors are tried in the
        /// order reflection returns them. For example, a type with only (IObjectAccessorFactory f,
        /// object o) gets [this, instance].
        /// </summary>
        private object[] CreateConstructorArgumentArray(Type type, object instance)
        {
            foreach (var constructor in type.GetConstructors())
            {
                var constructorArguments = constructor.GetParameters();

                // return the matching constructor signature for specific object accessors that take the
                // full complement of object accessors in their constructor:
                if (constructorArguments.Length == 1 &&
                    constructorArguments[0].ParameterType.FullName == typeof(object).FullName)
                {
                    return new[] { instance };
                }

                if (constructorArguments.Length == 2 &&
                    constructorArguments[0].ParameterType.FullName == typeof(IObjectAccessorFactory).FullName &&
                    constructorArguments[1].ParameterType.FullName == typeof(object).FullName)
                {
                    // Passing this gives the new accessor the same factory that is creating it.
                    return new[] { this, instance };
                }
            }

            Logger.Debug($"Type '{type}' does not have a suitable constructor.");
            return null;
        }
    }
}
