/*
 * Exposes binder, type-name-handling and contract-resolver settings of an untyped serializer
 * object through delegates supplied at construction. The two binder getters read separate
 * delegates, so a caller can query either. GetContractResolver chains two steps: it reads the
 * resolver object, then the factory wraps it into a JsonContractResolverAccessor, whose
 * ResolveContract yields the contract accessors.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    public class JsonSerializerAccessor
    {
        private readonly object _instance;

        private readonly Func<object, object> _modernBinderAccessor;

        private readonly Func<object, object> _legacyBinderAccessor;

        /// <summary>
        /// Unlike the property accessor's delegates, this one returns a plain int;
        /// GetTypeNameHandling lifts it to int? so a missing delegate can be reported as null.
        /// </summary>
        private readonly Func<object, int> _typeNameHandlingAccessor;

        private readonly Func<object, object> _contractResolverAccessor;

        private readonly Func<object, JsonContractResolverAccessor> _contractResolverAccessorFactory;

        public JsonSerializerAccessor(
            object instance,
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

        public object GetSerializationBinder()
        {
            return _modernBinderAccessor?.Invoke(_instance);
        }

        public object GetBinder()
        {
            return _legacyBinderAccessor?.Invoke(_instance);
        }

        public int? GetTypeNameHandling()
        {
            return _typeNameHandlingAccessor?.Invoke(_instance);
        }

        public JsonContractResolverAccessor GetContractResolver()
        {
            // A null read delegate or a null resolver short-circuits to null without calling the
            // factory; the factory is invoked without a check, so it must be non-null whenever a
            // resolver is found.
            object contractResolverInstance = _contractResolverAccessor?.Invoke(_instance);

            return contractResolverInstance != null ? _contractResolverAccessorFactory(contractResolverInstance) : null;
        }
    }
}
