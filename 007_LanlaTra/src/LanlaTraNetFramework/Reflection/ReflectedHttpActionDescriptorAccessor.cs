/*
 * Wraps a Web API ReflectedHttpActionDescriptor reached through reflection, exposing its
 * controller descriptor, method info and action name. When the instance is non-null and the
 * builder can bind, the constructor binds three getters. The first two convert raw values through
 * the factory into an HttpControllerDescriptorAccessor and a MethodInfoAccessor, while ActionName
 * returns the string as read. Each property runs its getter on every read and returns null when
 * that getter is unbound.
 */
#nullable disable
using System;
using System.Reflection;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class ReflectedHttpActionDescriptorAccessor : IReflectedHttpActionDescriptorAccessor, LanlaTra.Utilities.Reflection.IObjectAccessor
    {
        private static readonly string TypeName = "System.Web.Http.Controllers.ReflectedHttpActionDescriptor";
        private static readonly string ControllerDescriptorPropertyName = "ControllerDescriptor";
        private static readonly string MethodInfoPropertyName = "MethodInfo";
        private static readonly string ActionNamePropertyName = "ActionName";

        private readonly LanlaTra.Utilities.Reflection.IObjectAccessorFactory _factory;
        private readonly Func<IHttpControllerDescriptorAccessor> _getControllerDescriptorDelegate;
        private readonly Func<LanlaTra.Utilities.Reflection.IMethodInfoAccessor> _getMethodInfoDelegate;
        private readonly Func<string> _getActionNameDelegate;

        public bool IsFullyBound
        {
            get
            {
                // All three getters are required, so a single failed property binding makes the
                // whole descriptor report as not fully bound.
                return Instance is not null
                && _getControllerDescriptorDelegate is not null
                && _getMethodInfoDelegate is not null
                && _getActionNameDelegate is not null;
            }
        }

        public object Instance { get; set; }

        public IHttpControllerDescriptorAccessor ControllerDescriptor => _getControllerDescriptorDelegate?.Invoke();

        public LanlaTra.Utilities.Reflection.IMethodInfoAccessor MethodInfo => _getMethodInfoDelegate?.Invoke();

        public string ActionName => _getActionNameDelegate?.Invoke();

        public ReflectedHttpActionDescriptorAccessor(LanlaTra.Utilities.Reflection.IObjectAccessorFactory factory, object instance)
        {
             _factory = factory;
             Instance = instance;
             if (Instance is not null
                 && LanlaTra.Utilities.Reflection.Reflect.OnInstance(instance, TypeName) is { CanBind: true } builder)
             {
                // The lambda uses the stored factory, so the controller accessor is created when
                // ControllerDescriptor is read and not at construction.
                _getControllerDescriptorDelegate
                    = builder.ForProperty(ControllerDescriptorPropertyName
                                        , BindingFlags.Instance | BindingFlags.Public)
                             .BuildGetValueDelegate<IHttpControllerDescriptorAccessor>(o => _factory.Create<HttpControllerDescriptorAccessor>(o));
                // The MethodInfo value is wrapped in an accessor from the shared reflection
                // utilities rather than returned as a raw MethodInfo.
                _getMethodInfoDelegate
                    = builder.ForProperty(MethodInfoPropertyName
                                        , BindingFlags.Instance | BindingFlags.Public)
                             .BuildGetValueDelegate<LanlaTra.Utilities.Reflection.IMethodInfoAccessor>(o => _factory.Create<LanlaTra.Utilities.Reflection.MethodInfoAccessor>(o));
                // No conversion step here; the reflected string is returned unchanged.
                _getActionNameDelegate
                    = builder.ForProperty(ActionNamePropertyName
                                        , BindingFlags.Instance | BindingFlags.Public)
                             .BuildGetValueDelegate<string>();
            }
        }
    }
}
