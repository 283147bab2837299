/*
 * Wraps a System.Net.Http.HttpMethod object and reads its Method string through a reflected
 * getter. It takes no factory, and nothing it returns is wrapped. When ApiDescriptionAccessor's
 * method getter is unbound, that class passes a null instance here, which leaves Method null.
 */
#nullable disable
using System;
using System.Net.Http;
using System.Reflection;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class HttpMethodAccessor : IHttpMethodAccessor, LanlaTra.Utilities.Reflection.IObjectAccessor
    {
        private static readonly string TypeName = "System.Net.Http.HttpMethod";
        private static readonly string MethodPropertyName = "Method";

        private readonly Func<string> _methodPropertyDelegate;

        public bool IsFullyBound => Instance is not null && _methodPropertyDelegate is not null;

        public object Instance { get; set; }

        public string Method => _methodPropertyDelegate?.Invoke();

        /// <summary>
        /// With a null instance no binding is tried, so IsFullyBound is false.
        /// </summary>
        public HttpMethodAccessor(object instance)
        {
            Instance = instance;
            if (Instance is not null
                && LanlaTra.Utilities.Reflection.Reflect.OnInstance(Instance, TypeName) is { CanBind: true } builder)
            {
                _methodPropertyDelegate = builder.ForProperty(MethodPropertyName, BindingFlags.Instance | BindingFlags.Public)
                                                 .BuildGetValueDelegate<string>();
            }
        }
    }
}
