/*
 * Wraps an object expected to be a Web API ReflectedHttpParameterDescriptor and exposes its
 * ParameterType and ParameterName through getters bound by reflection at construction. The factory
 * argument is ignored. If the instance is null or the builder cannot bind, both getters stay null,
 * the properties return null and IsFullyBound is false.
 */
using System;
using System.Reflection;

using LanlaTraNetFramework.Reflection;
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class ReflectedHttpParameterDescriptorAccessor : IReflectedHttpParameterDescriptorAccessor
    {
        private static readonly string TypeName = "System.Web.Http.Controllers.ReflectedHttpParameterDescriptor";
        private static readonly string ParameterTypePropertyName = "ParameterType";
        private static readonly string ParameterNamePropertyName = "ParameterName";

        private readonly Func<Type>   _getParameterTypeDelegate;
        private readonly Func<string> _getParameterNameDelegate;
        
        /// <summary>
        /// False unless the instance and both getter delegates are present, so an unbound accessor
        /// can be told apart from a parameter whose name is null.
        /// </summary>
        public bool                   IsFullyBound => Instance != null && _getParameterTypeDelegate != null && _getParameterNameDelegate != null;
        public object                 Instance { get; set; }
        public Type                   ParameterType => _getParameterTypeDelegate?.Invoke();
        public string                 ParameterName => _getParameterNameDelegate?.Invoke();

        public ReflectedHttpParameterDescriptorAccessor(IObjectAccessorFactory _, object instance)
        {
            Instance = instance;

            if (Instance != null)
            {
                var builder = instance.OnInstance(TypeName);
                // Both values are read from public instance properties and returned as they are,
                // with no accessor wrapping.
                if (builder.CanBind)
                {
                    _getParameterTypeDelegate = builder.ForProperty(ParameterTypePropertyName, BindingFlags.Instance | BindingFlags.Public)
                                                                       .BuildGetValueDelegate();
                    _getParameterNameDelegate = builder.ForProperty(ParameterNamePropertyName, BindingFlags.Instance | BindingFlags.Public)
                                                                       .BuildGetValueDelegate();
                }
            }
        }
    }
}
