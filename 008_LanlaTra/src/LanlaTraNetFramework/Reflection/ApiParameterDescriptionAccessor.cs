/*
 * Wraps a Web API ApiParameterDescription object by reflection and exposes only its
 * ParameterDescriptor, wrapped by the injected factory as a
 * ReflectedHttpParameterDescriptorAccessor. The getter delegate is built once in the constructor
 * and stays null when the instance is null or cannot be bound as the named type.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class ApiParameterDescriptionAccessor : IApiParameterDescriptionAccessor
    {
        private static readonly string TypeName = "System.Web.Http.Description.ApiParameterDescription";
        private static readonly string ParameterDescriptorPropertyName = "ParameterDescriptor";
        private readonly IObjectAccessorFactory _factory;
        private readonly Func<IReflectedHttpParameterDescriptorAccessor> _getParameterDescriptorDelegate;

        /// <summary>
        /// False when no object is wrapped or the ParameterDescriptor getter could not be bound.
        /// </summary>
        public bool IsFullyBound => Instance != null && _getParameterDescriptorDelegate != null;

        public object Instance { get; set; }

        public IReflectedHttpParameterDescriptorAccessor ParameterDescriptor
        {
            get
            {
                // Unlike the other properties, this goes through the factory even when the getter was
                // not bound, passing null; the result then depends on how the factory treats
                // null.
                return _getParameterDescriptorDelegate != null ? _getParameterDescriptorDelegate() : _factory.Create<ReflectedHttpParameterDescriptorAccessor>((object)null);
            }
        }

        public ApiParameterDescriptionAccessor(IObjectAccessorFactory factory, object instance)
        {
            _factory = factory;
            Instance = instance;

            // With a null instance no binding is tried, so ParameterDescriptor falls back to the
            // factory call with null.
            if (Instance != null)
            {
                var reflectBuilder = Reflect.OnInstance(instance, TypeName);
                if (!reflectBuilder.CanBind)
                {
                    return;
                }

                // The factory is captured by the lambda and turns the raw descriptor into an
                // accessor whenever the getter runs.
                _getParameterDescriptorDelegate = reflectBuilder.ForProperty(ParameterDescriptorPropertyName, BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<IReflectedHttpParameterDescriptorAccessor>(o => _factory.Create<ReflectedHttpParameterDescriptorAccessor>(o));
            }
        }
    }
}
