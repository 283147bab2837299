using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    /// <summary>
    /// Provides access to JsonNET's JsonDictionaryContract type without
    /// direct reference
    /// </summary>
    public class JsonDictionaryContractAccessor : JsonContainerContractAccessor
    {
        /// <summary>
        /// The delegates read the contract's properties from the untyped instance, so this class
        /// needs no compile-time reference to the JSON library.
        /// </summary>
        private readonly Func<object, Type> _jsonDictionaryKeyTypeAccessor;
        private readonly Func<object, Type> _jsonDictionaryValueTypeAccessor;

        /// <summary>
        /// Initializes a new <see cref="JsonDictionaryContractAccessor"/> instance
        /// </summary>
        public JsonDictionaryContractAccessor(
            object instance,
            
            // Signatures
            Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor,
            
            // Type Keys
            Func<object, Type> jsonDictionaryKeyTypeAccessor, Func<object, Type> jsonDictionaryValueTypeAccessor)
            : base(instance, jsonContainerContractItemTypeNameHandlingAccessor)
        {
            _jsonDictionaryKeyTypeAccessor = jsonDictionaryKeyTypeAccessor;
            _jsonDictionaryValueTypeAccessor = jsonDictionaryValueTypeAccessor;
        }

        /// <summary>
        /// Gets the dictionary key data type.
        /// </summary>
        public Type GetDictionaryKeyType()
        {
            // If no key-type accessor was supplied, this returns null instead of throwing, so
            // callers must handle a null key type.
            return _jsonDictionaryKeyTypeAccessor?.Invoke(Instance);
        }

        /// <summary>
        /// Gets the dictionary value type.
        /// </summary>
        public Type GetDictionaryValueType()
        {
            // As with the key type, a missing accessor yields null rather than an exception.
            return _jsonDictionaryValueTypeAccessor?.Invoke(Instance);
        }
    }
}
