/*
 * Wraps a Web API ApiDescription object by reflection and reads its route path, HTTP method,
 * action descriptor and parameter descriptions through getter delegates built once in the
 * constructor. When the instance is null or cannot be bound as the named type, the delegates stay
 * null and every property returns null. The action descriptor and each parameter description are
 * wrapped in further accessors made by the injected factory, so callers get accessor objects
 * instead of the raw Web API objects.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class ApiDescriptionAccessor : IApiDescriptionAccessor
    {
        private static readonly string TypeName = "System.Web.Http.Description.ApiDescription";
        private static readonly string RelativePathPropertyName = "RelativePath";
        private static readonly string HttpMethodPropertyName = "HttpMethod";
        private static readonly string ActionDescriptorPropertyName = "ActionDescriptor";
        private static readonly string ParameterDescriptionsPropertyName = "ParameterDescriptions";
        private readonly IObjectAccessorFactory _factory;
        private readonly Func<string> _getRelativePathDelegate;
        private readonly Func<HttpMethod> _getHttpMethodDelegate;
        private readonly Func<IReflectedHttpActionDescriptorAccessor> _getActionDescriptorDelegate;
        private readonly Func<Collection<IApiParameterDescriptionAccessor>> _getParameterDescriptionsDelegate;

        /// <summary>
        /// True only when there is a wrapped object and all four getters were bound; if any one
        /// property could not be found, this is false while the other properties may still return
        /// values.
        /// </summary>
        public bool IsFullyBound => Instance != null &&
                                  _getRelativePathDelegate != null &&
                                  _getHttpMethodDelegate != null &&
                                  _getActionDescriptorDelegate != null &&
                                  _getParameterDescriptionsDelegate != null;

        /// <summary>
        /// Delegates are built only in the constructor, so assigning a new object here later does
        /// not rebuild them.
        /// </summary>
        public object Instance { get; set; }

        public string RelativePath
        {
            get
            {
                if (_getRelativePathDelegate == null)
                {
                    return null;
                }

                return _getRelativePathDelegate();
            }
        }

        public HttpMethod HttpMethod
        {
            get
            {
                if (_getHttpMethodDelegate == null)
                {
                    return null;
                }

                return _getHttpMethodDelegate();
            }
        }

        public IReflectedHttpActionDescriptorAccessor ActionDescriptor
        {
            get
            {
                if (_getActionDescriptorDelegate == null)
                {
                    return null;
                }

                return _getActionDescriptorDelegate();
            }
        }

        public Collection<IApiParameterDescriptionAccessor> ParameterDescriptions
        {
            get
            {
                if (_getParameterDescriptionsDelegate == null)
                {
                    return null;
                }

                return _getParameterDescriptionsDelegate();
            }
        }

        public ApiDescriptionAccessor(IObjectAccessorFactory factory, object instance)
        {
            _factory = factory;
            Instance = instance;

            // A null instance skips binding entirely, leaving all four delegates null.
            if (Instance != null)
            {
                var reflectBuilder = Reflect.OnInstance(instance, TypeName);
                // If the object cannot be bound as the named type, construction ends here with
                // every getter unset rather than throwing.
                if (!reflectBuilder.CanBind)
                {
                    return;
                }

                // Only public instance properties are looked up; the path and method are read as
                // they are, with no conversion.
                _getRelativePathDelegate = reflectBuilder.ForProperty(RelativePathPropertyName, BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<string>();
                _getHttpMethodDelegate = reflectBuilder.ForProperty(HttpMethodPropertyName, BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<HttpMethod>();
                // The raw action descriptor is handed to the captured factory to be wrapped as a
                // ReflectedHttpActionDescriptorAccessor when the getter runs.
                _getActionDescriptorDelegate = reflectBuilder.ForProperty(ActionDescriptorPropertyName, BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<IReflectedHttpActionDescriptorAccessor>(o => _factory.Create<ReflectedHttpActionDescriptorAccessor>(o));
                _getParameterDescriptionsDelegate = reflectBuilder.ForProperty(ParameterDescriptionsPropertyName, BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<Collection<IApiParameterDescriptionAccessor>>(o =>
                {
                    // Each run builds a new collection with one factory-made accessor per element
                    // in source order, so three parameter descriptions give three entries; changes
                    // to the returned collection do not reach the wrapped object.
                    var collection = new Collection<IApiParameterDescriptionAccessor>();
                    foreach (object apiParamDescriptionObj in (IEnumerable)o)
                    {
                        collection.Add(_factory.Create<ApiParameterDescriptionAccessor>(apiParamDescriptionObj));
                    }
                    return collection;
                });
            }
        }
    }
}
