using System;
using System.Runtime.Serialization;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    /// <summary>
    /// The <see cref="JsonSerializerAccessor"/> provides convenient accessors for the Newtonsoft JsonSerializer.
    /// </summary>
    public class JsonSerializerAccessor
    {
        /// <summary>
        /// The serializer is held as object so this class never names the serializer's types. Every
        /// getter passes this same instance to its delegate.
        /// </summary>
        private readonly object _instance;
        private readonly Func<object, object> _modernBinderAccessor;
        private readonly Func<object, object> _legacyBinderAccessor;
        /// <summary>
        /// TypeNameHandling arrives as its underlying int, so callers compare it against numeric
        /// enum values.
        /// </summary>
        private readonly Func<object, int> _typeNameHandlingAccessor;
        private readonly Func<object, object> _contractResolverAccessor;
        private readonly Func<object, JsonContractResolverAccessor> _contractResolverAccessorFactory;

        /// <summary>
        /// Constructor that accepts a JsonSerializer instance and creates accessor delegates to access its properties.
        /// </summary>
        /// <param name="instance">The JsonSerializer instance to create delegates from.</param>
        /// <param name="modernBinderAccessor">The delegate to access the modern Newtonsoft 12.x class <see cref="SerializationBinder"/>.</param>
        /// <param name="legacyBinderAccessor">The delegate to access the older/legacy Newtonsoft Class <see cref="ISerializationBinder"/>.</param>
        /// <param name="typeNameHandlingAccessor">The delegate to access the TypeNameHandling enum value.</param>
        /// <param name="contractResolverAccessor">The delegate to access a JsonContractResolver.</param>
        /// <param name="contractResolverAccessorFactory">The factory method to create a <see cref="JsonContractResolverAccessor"/> from a JsonContractResolver.</param>
        public JsonSerializerAccessor(
            object instance,
            Func<object, object> modernBinderAccessor,
            Func<object, object> legacyBinderAccessor,
            Func<object, int> typeNameHandlingAccessor,
            Func<object, object> contractResolverAccessor,
            Func<object, JsonContractResolverAccessor> contractResolverAccessorFactory)
        {
            // No argument is checked here, and any of them may be null. A null delegate makes its
            // getter return null instead of throwing.
            _instance = instance;
            _modernBinderAccessor = modernBinderAccessor;
            _legacyBinderAccessor = legacyBinderAccessor;
            _typeNameHandlingAccessor = typeNameHandlingAccessor;
            _contractResolverAccessor = contractResolverAccessor;
            _contractResolverAccessorFactory = contractResolverAccessorFactory;
        }

        /// <summary>
        /// Accesses the modern Newtonsoft 12.x class <see cref="SerializationBinder"/>.
        /// </summary>
        /// <returns>The <see cref="SerializationBinder"/></returns>
        public object GetSerializationBinder()
        {
            // A null result can mean either that no delegate was supplied or that the binder
            // itself is null. Callers cannot tell these cases apart.
            return _modernBinderAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Accesses the older/legacy Newtonsoft Class <see cref="ISerializationBinder"/>
        /// </summary>
        /// <returns>The <see cref="ISerializationBinder"/></returns>
        public object GetBinder()
        {
            return _legacyBinderAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Accesses the TypeNameHandling enum value.
        /// </summary>
        /// <returns>The value of the TypeNameHandling enum</returns>
        public int? GetTypeNameHandling()
        {
            // This is null only when no delegate was supplied. Otherwise the delegate always
            // yields a value.
            return _typeNameHandlingAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets a <see cref="JsonContractResolverAccessor"/> which provides access
        /// to an underlying JsonContractResolver.
        /// </summary>
        /// <returns>The <see cref="JsonContractResolverAccessor"/> of a JsonContractResolver.</returns>
        public JsonContractResolverAccessor GetContractResolver()
        {
            var contractResolver = _contractResolverAccessor?.Invoke(_instance);

            // The factory runs only for a non-null resolver, but the factory itself is not
            // null-checked. It must be supplied whenever the resolver delegate is, or this line
            // throws.
            return contractResolver != null
                ? _contractResolverAccessorFactory.Invoke(contractResolver)
                : null;
        }
    }
}
