/*
 * Builds accessor objects by reflection from a requested type and a wrapped instance. Create first
 * rejects types that do not implement IObjectAccessor. It then looks for a public constructor
 * shaped either (object) or (IObjectAccessorFactory, object), and invokes it with the instance
 * alone or with this factory followed by the instance. A failed check is logged at debug level and
 * returns null rather than throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using NLog;

namespace LanlaTra.Utilities.Reflection
{
    public class ObjectAccessorFactory : IObjectAccessorFactory
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(ObjectAccessorFactory));

        public object Create(Type type, object instance)
        {
            // GetInterfaces includes inherited interfaces, so a type whose base class implements
            // IObjectAccessor also passes this check.
            if (!type.GetInterfaces().Contains(typeof(IObjectAccessor)))
            {
                Logger.Debug($"Type '{type}' does not implement {nameof(IObjectAccessor)}.");
                return null;
            }

            var constructorArgumentArray = CreateConstructorArgumentArray(type, instance);
            if (constructorArgumentArray != null)
            {
                return Activator.CreateInstance(type, constructorArgumentArray);
            }

            return null;
        }

        public T Create<T>(object instance) => (T)Create(typeof(T), instance);

        /// <summary>
        /// Maps the parameters of the first suitable constructor of the type to its arguments: either the instance
        /// alone, or this factory followed by the instance.
        /// </summary>
        private object[] CreateConstructorArgumentArray(Type type, object instance)
        {
            var constructors = type.GetConstructors();
            // Takes the first match in the order GetConstructors returns. For example,
            // IndexAccessor(object) gets { instance }, and
            // MethodInfoAccessor(IObjectAccessorFactory, object) gets { this, instance }.
            foreach (var constructor in constructors)
            {
                ParameterInfo[] parameters = constructor.GetParameters();

                if (parameters.Length == 1)
                {
                    // Matching is by full type name, so only a parameter declared exactly as
                    // object qualifies, not a narrower type.
                    if (parameters[0].ParameterType.FullName == typeof(object).FullName)
                    {
                        return new[] { instance };
                    }
                }

                if (parameters.Length == 2)
                {
                    if (parameters[0].ParameterType.FullName == typeof(IObjectAccessorFactory).FullName            // this type, as of now
                     && parameters[1].ParameterType.FullName == typeof(object).FullName)                           // generally, this object's instance
                    {
                        return new object[] { this, instance };
                    }
                }
            }

            Logger.Debug($"Type '{type}' does not have a suitable constructor.");
            return null;
        }
    }
}
