/*
 * Wraps a Web API ApiDescription object reached only through reflection, binding getters for its
 * relative path, HTTP method, action descriptor and parameter descriptions once, in the
 * constructor. Each property then runs its stored getter when read. Nested objects come back as
 * further accessors made through the shared factory, so callers can walk the description tree
 * without a compile-time reference to the Web API types. Binding happens only when the instance is
 * non-null and the reflection builder reports CanBind. Otherwise every getter stays null and every
 * property returns null, except HttpMethod.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class ApiDescriptionAccessor : IApiDescriptionAccessor, LanlaTra.Utilities.Reflection.IObjectAccessor
    {
        /// <summary>
        /// Passed with the instance to Reflect.OnInstance, and no getter is bound unless the
        /// resulting builder reports CanBind.
        /// </summary>
        private static readonly string TypeName = "System.Web.Http.Description.ApiDescription";
        private static readonly string RelativePathPropertyName = "RelativePath";
        private static readonly string HttpMethodPropertyName = "HttpMethod";
        private static readonly string ActionDescriptorPropertyName = "ActionDescriptor";
        private static readonly string ParameterDescriptionsPropertyName = "ParameterDescriptions";

        /// <summary>
        /// Stored because the conversion lambdas below read it each time they run, not only during
        /// construction.
        /// </summary>
        private readonly LanlaTra.Utilities.Reflection.IObjectAccessorFactory _factory;
        private readonly Func<string> _getRelativePathDelegate;
        private readonly Func<System.Net.Http.HttpMethod> _getHttpMethodDelegate;
        private readonly Func<IReflectedHttpActionDescriptorAccessor> _getActionDescriptorDelegate;
        private readonly Func<Collection<IApiParameterDescriptionAccessor>> _getParameterDescriptionsDelegate;

        public bool IsFullyBound
        {
            get
            {
                // A partly bound description counts as not fully bound, since all four getters
                // must be present as well as the instance.
                return Instance is not null
                && _getRelativePathDelegate is not null
                && _getHttpMethodDelegate is not null
                && _getActionDescriptorDelegate is not null
                && _getParameterDescriptionsDelegate is not null;
            }
        }

        public object Instance { get; set; }

        public string RelativePath => _getRelativePathDelegate?.Invoke();
        /// <summary>
        /// Always returns a new HttpMethodAccessor, even when the getter is unbound. In that case
        /// the wrapper holds null and its own IsFullyBound is false.
        /// </summary>
        public IHttpMethodAccessor HttpMethod => new HttpMethodAccessor(_getHttpMethodDelegate?.Invoke());
        public IReflectedHttpActionDescriptorAccessor ActionDescriptor => _getActionDescriptorDelegate?.Invoke();
        public Collection<IApiParameterDescriptionAccessor> ParameterDescriptions => _getParameterDescriptionsDelegate?.Invoke();

        public ApiDescriptionAccessor(LanlaTra.Utilities.Reflection.IObjectAccessorFactory factory, object instance)
        {
            _factory = factory;
            Instance = instance;

            if (Instance is not null
                && LanlaTra.Utilities.Reflection.Reflect.OnInstance(instance, TypeName) is { CanBind: true } builder)
            {
                _getRelativePathDelegate = builder
                    .ForProperty(RelativePathPropertyName, BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate<string>();

                _getHttpMethodDelegate = builder
                    .ForProperty(HttpMethodPropertyName, BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate<System.Net.Http.HttpMethod>();

                _getActionDescriptorDelegate = builder
                    .ForProperty(ActionDescriptorPropertyName, BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate<IReflectedHttpActionDescriptorAccessor>((o) => _factory.Create<ReflectedHttpActionDescriptorAccessor>(o));

                _getParameterDescriptionsDelegate = builder
                    .ForProperty(ParameterDescriptionsPropertyName, BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate<Collection<IApiParameterDescriptionAccessor>>((o) =>
                    {
                        var ret = new Collection<IApiParameterDescriptionAccessor>();
                        foreach (var descriptor in (IEnumerable)o)
                        {
                            ret.Add((IApiParameterDescriptionAccessor)_factory.Create<ApiParameterDescriptionAccessor>(descriptor));
                        }
                        return ret;
                    });
            }
        }
    }
}
