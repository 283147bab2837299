using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    /// <summary>
    /// Accessor for the JsonSerializer class for programmatically getting the serializer settings.
    /// </summary>
    public class JsonSerializerAccessor
    {
        private readonly object _instance;

        /// <summary>
        /// Newer serializers expose SerializationBinder and older ones Binder; either accessor may
        /// be null, so callers should try both.
        /// </summary>
        private readonly Func<object, object> _modernBinderAccessor;
        private readonly Func<object, object> _legacyBinderAccessor;
        /// <summary>
        /// Returns a non-nullable int, but the getter lifts it to int? so a missing accessor
        /// surfaces as null instead of a default value.
        /// </summary>
        private readonly Func<object, int> _typeNameHandlingAccessor;
        private readonly Func<object, object> _contractResolverAccessor;

        private readonly Func<object, JsonContractResolverAccessor> _contractResolverAccessorFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonSerializerAccessor"/> class.
        /// </summary>
        /// <param name="instance">Instance of the JsonSerializer class</param>
        /// <param name="modernBinderAccessor">Optional - function to get a JsonSerializer's SerializationBinder</param>
        /// <param name="legacyBinderAccessor">Optional - function to get a JsonSerializer's Binder</param>
        /// <param name="typeNameHandlingAccessor">Function to get a JsonSerializer's TypeNameHandling</param>
        /// <param name="contractResolverAccessor">Function to get a JsonSerializer's ContractResolver</param>
        /// <param name="contractResolverAccessorFactory">Function to create a JsonContractResolverAccessor from the input object</param>
        public JsonSerializerAccessor(object instance,
                                      Func<object, object> modernBinderAccessor, 
                                      Func<object, object> legacyBinderAccessor, 
                                      Func<object, int> typeNameHandlingAccessor,
                                      Func<object, object> contractResolverAccessor,
                                      Func<object, JsonContractResolverAccessor> contractResolverAccessorFactory)
        {
            _instance = instance;
            _modernBinderAccessor = modernBinderAccessor;
            _legacyBinderAccessor = legacyBinderAccessor;
            _typeNameHandlingAccessor = typeNameHandlingAccessor;
            _contractResolverAccessor = contractResolverAccessor;
            _contractResolverAccessorFactory = contractResolverAccessorFactory;
        }

        /// <summary>
        /// Gets the serializer's SerializationBinder.
        /// </summary>
        /// <returns>The serializer's SerializationBinder.</returns>
        public object GetSerializationBinder()
        {
            return _modernBinderAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets the JsonSerializer's Binder.
        /// </summary>
        /// <returns>The serializer's Binder.</returns>
        public object GetBinder()
        {
            return _legacyBinderAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets the serializer's TypeNameHandling
        /// </summary>
        /// <returns>The serializer's TypeNameHandling.</returns>
        public int? GetTypeNameHandling()
        {
            // Null means no accessor was supplied, which is distinct from the serializer's own
            // zero-valued setting.
            return _typeNameHandlingAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets the serializer's ContractResolver.
        /// </summary>
        /// <returns>The serializer's ContractResolver.</returns>
        public JsonContractResolverAccessor GetContractResolver()
        {
            // A null accessor or a serializer without a contract resolver both yield null, and the
            // factory is then never invoked.
            var contractResolver = _contractResolverAccessor?.Invoke(_instance);

            if (contractResolver != null)
            {
                // The factory receives only a non-null resolver; it has no null guard itself, so
                // it must be supplied whenever the resolver accessor is.
                return _contractResolverAccessorFactory(contractResolver);
            }

            return null;
        }
    }
}
