using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.Grpc
{
    /// <summary>
    /// An accessor utility class used to reflect on the
    /// <see cref="Grpc.AspNetCore.Server.Internal.HttpContextServerCallContext"/>
    /// object in order to audit or modify its properties or behaviors.
    /// </summary>
    public class HttpContextServerCallContextAccessor : IObjectAccessor
    {
        /// <summary>
        /// The reference to the getter delegate for the MethodCore property.
        /// </summary>
        private readonly Func<string> _getMethodCoreDelegate;

        /// <summary>
        /// The reference to teh getter delegate for the RequestType property.
        /// </summary>
        private readonly Func<Type> _getRequestTypeDelegate;

        /// <summary>
        /// The reference to teh getter delegate for the ReponseType property.
        /// </summary>
        private readonly Func<Type> _getResponseTypeDelegate;

        /// <summary>
        /// Gets a value indicating whether this instance is fully bound.
        /// </summary>
        public bool IsFullyBound => _getMethodCoreDelegate != null
            && _getRequestTypeDelegate != null
            && _getResponseTypeDelegate != null;

        /// <inheritdoc />
        public object Instance { get; set; }

        /// <summary>
        /// Gets the MethodCore property of the CallContextCore for the current gRPC call.
        /// </summary>
        /// <value>The method core.</value>
        public string MethodCore => _getMethodCoreDelegate?.Invoke();

        /// <summary>
        /// Gets the RequestType property of the CallContextCore for the current gRPC call.
        /// </summary>
        /// <value>The request type.</value>
        public Type RequestType => _getRequestTypeDelegate?.Invoke();

        /// <summary>
        /// Gets the ResponseType property of the CallContextCore for the current gRPC call.
        /// </summary>
        /// <value>The response type.</value>
        public Type ResponseType => _getResponseTypeDelegate?.Invoke();

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpContextServerCallContextAccessor"/> class.
        /// </summary>
        /// <param name="instance">The instance of HttpContextServerCallContext.</param>
        public HttpContextServerCallContextAccessor(object instance)
        {
            // Instance is set first so that a null input still yields an accessor whose Instance
            // reflects what was passed.
            this.Instance = instance;
            // With a null instance every delegate stays null, so IsFullyBound is false and
            // MethodCore, RequestType and ResponseType all return null instead of throwing.
            if (instance == null)
            {
                return;
            }

            // Each delegate binds against this exact internal type name, so all three properties
            // must come from the same class.
            var httpContextServerCallContext = "Grpc.AspNetCore.Server.Internal.HttpContextServerCallContext";

            // These properties are non-public on the call context and must be found with NonPublic
            // instance binding. IsFullyBound needs all three delegates, so one missing property
            // marks the whole accessor unbound, although the others still read.
            _getRequestTypeDelegate = Reflect.OnInstance(instance, httpContextServerCallContext)
                .ForProperty("RequestType", BindingFlags.Instance | BindingFlags.NonPublic)
                .BuildGetValueDelegate<Type>();
            _getMethodCoreDelegate = Reflect.OnInstance(instance, httpContextServerCallContext)
                .ForProperty("MethodCore", BindingFlags.Instance | BindingFlags.NonPublic)
                .BuildGetValueDelegate<string>();
            _getResponseTypeDelegate = Reflect.OnInstance(instance, httpContextServerCallContext)
                .ForProperty("ResponseType", BindingFlags.Instance | BindingFlags.NonPublic)
                .BuildGetValueDelegate<Type>();
        }
    }
}
