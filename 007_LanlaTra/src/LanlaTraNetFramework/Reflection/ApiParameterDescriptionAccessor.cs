/*
 * Wraps a Web API ApiParameterDescription reached through reflection and exposes its
 * ParameterDescriptor. The constructor binds one getter whose conversion step hands the raw
 * descriptor to the factory, so reading ParameterDescriptor yields an accessor object rather than
 * the framework type. Binding is skipped for a null instance or when the builder cannot bind.
 */
#nullable disable
using System;
using System.Reflection;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class ApiParameterDescriptionAccessor : IApiParameterDescriptionAccessor, LanlaTra.Utilities.Reflection.IObjectAccessor
    {
        private static readonly string TypeName = "System.Web.Http.Description.ApiParameterDescription";
        private static readonly string ParameterDescriptorPropertyName = "ParameterDescriptor";

        private readonly LanlaTra.Utilities.Reflection.IObjectAccessorFactory _factory;
        private readonly Func<IReflectedHttpParameterDescriptorAccessor> _getParameterDescriptorDelegate;

        /// <summary>
        /// False when there is no instance, or when the ParameterDescriptor getter could not be
        /// bound.
        /// </summary>
        public bool IsFullyBound => Instance is not null && _getParameterDescriptorDelegate is not null;

        public object Instance { get; set; }

        /// <summary>
        /// When the getter is unbound, the factory is called and receives null in
        /// that case.
        /// </summary>
        public IReflectedHttpParameterDescriptorAccessor ParameterDescriptor => _getParameterDescriptorDelegate is not null ? _getParameterDescriptorDelegate.Invoke() : _factory.Create<ReflectedHttpParameterDescriptorAccessor>(default(IReflectedHttpParameterDescriptorAccessor));

        public ApiParameterDescriptionAccessor(LanlaTra.Utilities.Reflection.IObjectAccessorFactory factory, object instance)
        {
            // Set before binding because the getter's conversion lambda reads this field each time
            // the property is read.
            _factory = factory;
            Instance = instance;
            if (Instance is not null
                && LanlaTra.Utilities.Reflection.Reflect.OnInstance(instance, TypeName) is { CanBind: true } builder)
            {
                // The bound getter already wraps its value in an accessor, and the property above
                // returns that result as it is.
                _getParameterDescriptorDelegate = builder
                    .ForProperty(ParameterDescriptorPropertyName, BindingFlags.Instance | BindingFlags.Public)
                    .BuildGetValueDelegate<IReflectedHttpParameterDescriptorAccessor>(o => _factory.Create<ReflectedHttpParameterDescriptorAccessor>(o));
            }
        }
    }
}
