/*
 * Exposes a serializer held as a plain object through delegates: two binder getters, a
 * type-name-handling getter and a contract resolver getter. GetContractResolver chains two
 * delegates, reading the raw resolver from the instance and then wrapping it into a
 * JsonContractResolverAccessor, so contract lookups go through that wrapper. Every getter yields
 * null when its delegate is missing.
 */
using System;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    public class JsonSerializerAccessor
    {
        private readonly object _instance;
        private readonly Func<object, object> _modernBinderAccessor;
        private readonly Func<object, object> _legacyBinderAccessor;
        /// <summary>
        /// This delegate returns a plain int, and GetTypeNameHandling lifts it to int? so that a
        /// missing delegate reads as null.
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
            return _modernBinderAccessor == null ? null : _modernBinderAccessor(_instance);
        }

        public object GetBinder()
        {
            return _legacyBinderAccessor == null ? null : _legacyBinderAccessor(_instance);
        }

        public int? GetTypeNameHandling()
        {
            // With a null delegate the result is null rather than 0, so a zero value always comes
            // from the instance.
            return _typeNameHandlingAccessor?.Invoke(_instance);
        }

        public JsonContractResolverAccessor GetContractResolver()
        {
            object contractResolver = _contractResolverAccessor == null
                ? null
                : _contractResolverAccessor.Invoke(_instance);

            // The factory is called only for a non-null resolver and is not itself null-checked.
            return
                contractResolver != null
                    ? _contractResolverAccessorFactory(contractResolver)
                    : null;
        }
    }
}
