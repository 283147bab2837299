/*
 * Wraps an object expected to be a Web API ReflectedHttpActionDescriptor and reads its
 * ControllerDescriptor, MethodInfo and ActionName through getter delegates built by reflection at
 * construction. Binding happens only when the instance is non-null and the reflection builder for
 * that type name reports it can bind. Otherwise the delegates stay null and every property returns
 * null. The controller descriptor and method info values are wrapped in accessor objects made by
 * the factory, while the action name comes back as a plain string.
 */
using System;
using System.Reflection;

using LanlaTraNetFramework.Reflection;
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Reflection 
{
    public class ReflectedHttpActionDescriptorAccessor : IReflectedHttpActionDescriptorAccessor
    {
        private static readonly string TypeName = "System.Web.Http.Controllers.ReflectedHttpActionDescriptor";
        private static readonly string ControllerDescriptorPropertyName = "ControllerDescriptor";
        private static readonly string MethodInfoPropertyName = "MethodInfo";
        private static readonly string ActionNamePropertyName = "ActionName";

        private readonly IObjectAccessorFactory _factory;
        private readonly Func<IHttpControllerDescriptorAccessor>  _getControllerDescriptorDelegate;
        private readonly Func<IMethodInfoAccessor>                _getMethodInfoDelegate;
        private readonly Func<string>                             _getActionNameDelegate;

        /// <summary>
        /// Lets callers tell an accessor that never bound apart from one whose bound property
        /// simply returned null; all three getters and the instance must be present.
        /// </summary>
        public bool                                               IsFullyBound => Instance != null && _getControllerDescriptorDelegate != null && _getMethodInfoDelegate != null && _getActionNameDelegate != null;
        public object                                             Instance { get; set; }

        public ReflectedHttpActionDescriptorAccessor(IObjectAccessorFactory factory, object instance)
        {
            _factory = factory;
            Instance = instance;

            if (Instance != null)
            {
                // The builder is made from the constructor's instance argument, and only public
                // instance properties with the names above are bound.
                var builder = instance.OnInstance(TypeName);
                if (builder.CanBind)
                {
                    // The factory is captured in the getter, so each read of ControllerDescriptor
                    // creates a new wrapper around the value read at that moment.
                    _getControllerDescriptorDelegate = builder.ForProperty(ControllerDescriptorPropertyName, BindingFlags.Instance | BindingFlags.Public)
                                                                         .BuildGetValueDelegate(o => factory.Create<HttpControllerDescriptorAccessor>(o));
                    _getMethodInfoDelegate = builder.ForProperty(MethodInfoPropertyName, BindingFlags.Instance | BindingFlags.Public)
                                                              .BuildGetValueDelegate(o => factory.Create<MethodInfoAccessor>(o));
                    _getActionNameDelegate = builder.ForProperty(ActionNamePropertyName, BindingFlags.Instance | BindingFlags.Public)
                                                              .BuildGetValueDelegate();
                }
            }
        }

        public IHttpControllerDescriptorAccessor ControllerDescriptor => _getControllerDescriptorDelegate?.Invoke();
        public IMethodInfoAccessor               MethodInfo           => _getMethodInfoDelegate?.Invoke();
        public string                            ActionName           => _getActionNameDelegate?.Invoke();
    }
}
