/*
 * Reads an action context object through reflection to produce the WebApiAction, WebApiController
 * or controller configuration it refers to. The constructor resolves the ActionDescriptor and
 * ControllerContext properties once for the context type. Each call reads the nested descriptor or
 * controller context and hands it to a reflector built for that object's runtime type. These
 * reflectors are created on first use through the injected factories and cached per type. A
 * missing property or a null nested object yields a shared empty result, or null for the
 * configuration.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    using System;
    using System.Collections.Concurrent;
    using System.Reflection;
    using DalteNo.Logs;
    using NLog;
    public class HttpActionContextReflector : IHttpActionContextReflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("HttpActionContextReflector");
        /// <summary>
        /// Keyed by the runtime type of the nested object, so contexts carrying different
        /// descriptor types get one reflector per type.
        /// </summary>
        private readonly ConcurrentDictionary<Type, IActionDescriptorReflector> _descriptorReflectors = new ConcurrentDictionary<Type, IActionDescriptorReflector>();
        private readonly ConcurrentDictionary<Type, IHttpControllerContextReflector> _controllerReflectors = new ConcurrentDictionary<Type, IHttpControllerContextReflector>();
        private readonly WebApiAction _emptyAction = new WebApiAction(string.Empty, string.Empty);
        private readonly WebApiController _emptyController = new WebApiController(string.Empty, string.Empty);
        private readonly PropertyInfo _actionDescriptorProperty;
        private readonly IActionDescriptorReflectorFactory _descriptorReflectorFactory;
        private readonly PropertyInfo _controllerContextProperty;
        private readonly IHttpControllerContextReflectorFactory _controllerReflectorFactory;

        public HttpActionContextReflector(Type httpActionContextType, IActionDescriptorReflectorFactory descriptorReflectorFactory, IHttpControllerContextReflectorFactory controllerReflectorFactory)
        {
            // The factories are only stored here; a reflector is created when a context first
            // carries a given runtime type.
            this._descriptorReflectorFactory = descriptorReflectorFactory;
            this._actionDescriptorProperty = httpActionContextType.GetProperty("ActionDescriptor", BindingFlags.Instance | BindingFlags.Public);
            if (this._actionDescriptorProperty == null)
            {
                Logger.Warn(() => "Failed to find 'ActionDescriptor' property on type:" + httpActionContextType.Name);
            }

            this._controllerReflectorFactory = controllerReflectorFactory;

            this._controllerContextProperty = httpActionContextType.GetProperty("ControllerContext", BindingFlags.Instance | BindingFlags.Public);
            if (this._controllerContextProperty == null)
            {
                Logger.Warn(() => "Failed to find 'ControllerContext' property on type:" + httpActionContextType.Name);
            }
        }

        public WebApiAction GetAction(object httpActionContext)
        {
            if (httpActionContext == null)
            {
                return this._emptyAction;
            }

            if (this._actionDescriptorProperty == null)
            {
                return this._emptyAction;
            }

            object actionDescriptor = this._actionDescriptorProperty.GetValue(httpActionContext);
            if (actionDescriptor == null)
            {
                return this._emptyAction;
            }

            // Uses the descriptor's actual runtime type, not the declared property type, so the
            // reflector finds the members the concrete descriptor exposes.
            IActionDescriptorReflector reflector = this.GetDescriptionReflector(actionDescriptor.GetType());
            return reflector.BuildAction(actionDescriptor);
        }

        /// <summary>
        /// Follows the same path as GetAction through ControllerContext and falls back to the
        /// shared empty controller when the property or its value is missing.
        /// </summary>
        public WebApiController GetController(object httpActionContext)
        {
            if (this._controllerContextProperty == null)
            {
                return this._emptyController;
            }

            object controllerContext = this._controllerContextProperty.GetValue(httpActionContext);
            if (controllerContext == null)
            {
                return this._emptyController;
            }

            IHttpControllerContextReflector reflector = this.GetControllerReflector(controllerContext.GetType());
            return reflector.BuildController(controllerContext);
        }

        /// <summary>
        /// Returns null rather than an empty value when the controller context cannot be read.
        /// Otherwise it returns whatever the controller reflector gives.
        /// </summary>
        public object GetControllerConfiguration(object httpActionContext)
        {
            if (this._controllerContextProperty == null)
            {
                return null;
            }

            object controllerContext = this._controllerContextProperty.GetValue(httpActionContext);
            if (controllerContext == null)
            {
                return null;
            }

            IHttpControllerContextReflector reflector = this.GetControllerReflector(controllerContext.GetType());
            return reflector.GetConfiguration(controllerContext);
        }

        /// <summary>
        /// We're caching the type of the descriptor -> reflector associated with it
        /// </summary>
        private IActionDescriptorReflector GetDescriptionReflector(Type type)
        {
            // The lookup and the add are not atomic. If two threads miss at the same time, each
            // builds a reflector, and TryAdd keeps whichever is added first. The other one is
            // still returned, but only for that call.
            if (!this._descriptorReflectors.TryGetValue(type, out IActionDescriptorReflector reflector))
            {
                reflector = this._descriptorReflectorFactory.Create(type);
                this._descriptorReflectors.TryAdd(type, reflector);
            }

            return reflector;
        }

        /// <summary>
        /// We're caching the type -> reflector associated with it
        /// </summary>
        private IHttpControllerContextReflector GetControllerReflector(Type type)
        {
            // Same lazy per-type cache as for descriptor reflectors, so the constructor's
            // reflection work for a given controller context type is normally done once per
            // instance.
            if (!this._controllerReflectors.TryGetValue(type, out IHttpControllerContextReflector reflector))
            {
                reflector = this._controllerReflectorFactory.Create(type);
                this._controllerReflectors.TryAdd(type, reflector);
            }

            return reflector;
        }
    }
}
