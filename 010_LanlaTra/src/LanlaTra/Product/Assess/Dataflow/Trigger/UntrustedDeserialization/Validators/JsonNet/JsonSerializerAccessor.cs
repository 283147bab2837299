/*
 * Reads settings of an untyped serializer object through caller-supplied delegates: two binder
 * objects, a type-name-handling value and a contract resolver. Each getter returns null when its
 * delegate is missing. GetContractResolver also returns null when the serializer yields no
 * resolver. Otherwise it wraps the resolver with the factory, so contracts can then be looked up
 * per type through JsonContractResolverAccessor.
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
        /// This delegate returns a plain int; GetTypeNameHandling widens it to int? so that a
        /// missing delegate can be reported as null.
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
            _contractResolverAccessor = contractResolverAccessor;
            _contractResolverAccessorFactory = contractResolverAccessorFactory;
            _instance = instance;
            _modernBinderAccessor = modernBinderAccessor;
            _legacyBinderAccessor = legacyBinderAccessor;
            _typeNameHandlingAccessor = typeNameHandlingAccessor;
        }

        
        /// <summary>
        /// Returns whatever the modern binder delegate produces, without wrapping; GetBinder does
        /// the same with the legacy delegate, and each returns null on its own when its delegate is
        /// missing.
        /// </summary>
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
            if(_typeNameHandlingAccessor == null)
            {
                return null;
            }
            
            return _typeNameHandlingAccessor(_instance);
        }

        public JsonContractResolverAccessor GetContractResolver()
        {
            if(_contractResolverAccessor == null)
            {
                return null;
            }
            
            var instance = _contractResolverAccessor(_instance);

            // A serializer with no resolver ends here with null instead of passing null to the
            // factory.
            if (instance == null)
            {
                return null;
            }

            return _contractResolverAccessorFactory(instance);
        }
    }
}
