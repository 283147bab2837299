/*
 * Wraps a Web API HttpControllerDescriptor through reflection so its ControllerType can be read
 * without a compile-time reference. The factory parameter is accepted but not stored, because the
 * one bound property returns a plain Type with no conversion step. When binding is skipped or
 * fails, ControllerType returns null.
 */
#nullable disable
using System;
using System.Reflection;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection;
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class HttpControllerDescriptorAccessor : IHttpControllerDescriptorAccessor, IObjectAccessor
    {
        private static readonly string TypeName = "System.Web.Http.Controllers.HttpControllerDescriptor";
        private static readonly string ControllerTypePropertyName = "ControllerType";

        private readonly Func<Type> _getControllerTypeDelegate;

        public bool IsFullyBound => Instance is not null && _getControllerTypeDelegate is not null;

        public object Instance { get; set; }

        /// <summary>
        /// Runs the reflected getter on each read, and yields null when the getter is unbound.
        /// </summary>
        public Type ControllerType => _getControllerTypeDelegate?.Invoke();

        public HttpControllerDescriptorAccessor(LanlaTra.Utilities.Reflection.IObjectAccessorFactory factory, object instance)
        {
            Instance = instance;
            if (Instance is not null
                && LanlaTra.Utilities.Reflection.Reflect.OnInstance(instance, TypeName) is { CanBind: true } builder)
            {
                _getControllerTypeDelegate = builder
                                                    .ForProperty(ControllerTypePropertyName, BindingFlags.Public | BindingFlags.Instance)
                                                    .BuildGetValueDelegate<Type>();
             }
        }
    }
}
