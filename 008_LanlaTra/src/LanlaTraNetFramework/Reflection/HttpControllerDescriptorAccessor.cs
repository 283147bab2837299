/*
 * Wraps a Web API HttpControllerDescriptor by reflection and exposes its ControllerType through a
 * getter delegate built once in the constructor; ControllerType is null whenever the instance is
 * null or cannot be bound.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    public class HttpControllerDescriptorAccessor : IHttpControllerDescriptorAccessor
    {
        private static readonly string TypeName = "System.Web.Http.Controllers.HttpControllerDescriptor";
        private static readonly string ControllerTypePropertyName = "ControllerType";
        private readonly Func<Type> _getControllerTypeDelegate;

        /// <summary>
        /// True only with a wrapped object and a bound ControllerType getter.
        /// </summary>
        public bool IsFullyBound => Instance != null && _getControllerTypeDelegate != null;

        public object Instance { get; set; }

        public Type ControllerType
        {
            get
            {
                return _getControllerTypeDelegate == null ? null : _getControllerTypeDelegate();
            }
        }

        public HttpControllerDescriptorAccessor(IObjectAccessorFactory factory, object instance)
        {
            Instance = instance;

            if (Instance != null)
            {
                var reflectBuilder = Reflect.OnInstance(instance, TypeName);
                // Binding failure leaves the delegate null instead of throwing.
                if (!reflectBuilder.CanBind)
                {
                    return;
                }

                // Looks up ControllerType as a public instance property and returns the Type as
                // read, with no wrapping.
                _getControllerTypeDelegate = reflectBuilder.ForProperty(ControllerTypePropertyName, BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<Type>();
            }
        }
    }
}
