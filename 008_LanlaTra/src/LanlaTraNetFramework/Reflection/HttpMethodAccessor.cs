/*
 * Wraps a System.Net.Http.HttpMethod object by reflection and exposes its Method string through a
 * getter built once in the constructor. It is built from the instance alone, with no factory,
 * since the string it returns needs no further wrapping.
 */
using LanlaTra.Utilities.Reflection;
using System;
using System.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class HttpMethodAccessor : IHttpMethodAccessor
    {
        private static readonly string TypeName = "System.Net.Http.HttpMethod";
        private static readonly string MethodPropertyName = "Method";
        private readonly Func<string> _methodPropertyDelegate;

        public bool IsFullyBound => Instance != null && _methodPropertyDelegate != null;

        public object Instance { get; set; }

        public string Method
        {
            get
            {
                // Null when construction bound nothing, either because the instance was null or
                // because it could not be bound as HttpMethod.
                return _methodPropertyDelegate == null ? null : _methodPropertyDelegate();
            }
        }

        public HttpMethodAccessor(object instance)
        {
            Instance = instance;

            if (Instance != null)
            {
                var reflectBuilder = Reflect.OnInstance(Instance, TypeName);
                if (!reflectBuilder.CanBind)
                {
                    return;
                }

                // Only a public instance Method property is bound.
                _methodPropertyDelegate = reflectBuilder.ForProperty(MethodPropertyName, BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<string>();
            }
        }
    }
}
