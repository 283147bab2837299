using System;
using System.Reflection;

using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection
{
    /// <summary>
    /// A representation of a <see cref="System.Web.Http.Controllers.ReflectedHttpParameterDescriptor"/>,
    /// used to determine the type and name of a route parameter.
    /// </summary>
    public class ReflectedHttpParameterDescriptorAccessor : IReflectedHttpParameterDescriptorAccessor, IObjectAccessor
    {
        private const string TypeName = "System.Web.Http.Controllers.ReflectedHttpParameterDescriptor";
        private const string ParameterTypePropertyName = "ParameterType";
        private const string ParameterNamePropertyName = "ParameterName";

        private readonly Func<Type> _getParameterTypeDelegate;
        private readonly Func<string> _getParameterNameDelegate;

        /// <summary>
        /// True only when an instance was given and both getters were built; a null instance or a
        /// type that cannot bind leaves this false.
        /// </summary>
        public bool IsFullyBound => Instance != null && _getParameterTypeDelegate != null && _getParameterNameDelegate != null;

        public object Instance { get; set; }

        /// <summary>
        /// The type of a route parameter, bound from a <see cref="System.Web.Http.Controllers.ReflectedHttpParameterDescriptor"/> property;
        /// <para></para>
        /// This is the type of data that the parameter will contain.
        /// </summary>
        public Type ParameterType => _getParameterTypeDelegate?.Invoke();

        /// <summary>
        /// The name of a route parameter, bound from a <see cref="System.Web.Http.Controllers.ReflectedHttpParameterDescriptor"/> property.
        /// </summary>
        public string ParameterName => _getParameterNameDelegate?.Invoke();

        /// <param name="objectAccessorFactory">factory to create property/method accessors</param>
        /// <param name="instance">an instance of a <see cref="System.Web.Http.Controllers.ReflectedHttpParameterDescriptor"/></param>
        public ReflectedHttpParameterDescriptorAccessor(IObjectAccessorFactory objectAccessorFactory, object instance)
        {
            // Stored before the early returns, so Instance is set even when the delegates stay
            // null.
            Instance = instance;

            if (instance == null)
            {
                return;
            }

            var reflector = Reflect.OnInstance(instance, TypeName);

            // If the object is not a ReflectedHttpParameterDescriptor, both delegates stay null
            // and ParameterType and ParameterName return null.
            if (!reflector.CanBind)
            {
                return;
            }

            // The getters are built once here so each property read is a delegate call rather than
            // a reflection lookup.
            _getParameterTypeDelegate = reflector.ForProperty(
                    ParameterTypePropertyName, BindingFlags.Public | BindingFlags.Instance)
                .BuildGetValueDelegate<Type>(null);

            _getParameterNameDelegate = reflector.ForProperty(
                    ParameterNamePropertyName, BindingFlags.Public | BindingFlags.Instance)
                .BuildGetValueDelegate<string>(null);
        }
    }
}
