/*
 * Reads settings off a serializer instance through supplied delegates: the modern and legacy
 * binders, the serializer-wide type-name handling, and the contract resolver. The validator reads
 * the binders to decide whether a non-default binder is set, uses the handling as the walk's
 * default, and goes through the resolver accessor to reach per-type contracts.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    public class JsonSerializerAccessor
    {
        private readonly object _instance;
        private readonly Func<object, object> _modernBinderAccessor;
        private readonly Func<object, object> _legacyBinderAccessor;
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

        /// <summary>
        /// The delegate returns a plain int, so null comes back only when no delegate was supplied;
        /// the validator then treats the handling as unknown.
        /// </summary>
        public int? GetTypeNameHandling()
        {
            return _typeNameHandlingAccessor?.Invoke(_instance);
        }

        public JsonContractResolverAccessor GetContractResolver()
        {
            // The raw resolver is wrapped only when non-null; with no delegate or no resolver this
            // returns null.
            var refValue = _contractResolverAccessor?.Invoke(_instance);

            if (refValue != null)
            {
                return _contractResolverAccessorFactory(refValue);
            }

            return null;
        }
    }
}
