/*
 * Reads one JSON property object through four supplied delegates, each given the held instance:
 * the name, the declared type, and the two nullable type-name-handling settings for the property
 * and for its items. A getter returns null when its delegate was not supplied, so callers cannot
 * tell an unset setting from a missing delegate.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    public class JsonPropertyAccessor
    {
        private readonly object _instance;
        private readonly Func<object, string> _jsonPropertyNameAccessor;
        private readonly Func<object, Type> _jsonPropertyTypeAccessor;
        private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
        private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;

        public JsonPropertyAccessor(
            object instance,
            Func<object, string> jsonPropertyNameAccessor,
            Func<object, Type> jsonPropertyTypeAccessor,
            Func<object, int?> jsonPropertyTypeNameHandlingAccessor,
            Func<object, int?> jsonPropertyItemTypeNameHandlingAccessor)
        {
            _jsonPropertyNameAccessor = jsonPropertyNameAccessor;
            _jsonPropertyTypeAccessor = jsonPropertyTypeAccessor;
            _jsonPropertyTypeNameHandlingAccessor = jsonPropertyTypeNameHandlingAccessor;
            _jsonPropertyItemTypeNameHandlingAccessor = jsonPropertyItemTypeNameHandlingAccessor;
            _instance = instance;
        }

        public string GetPropertyName()
        {
            return _jsonPropertyNameAccessor?.Invoke(_instance);
        }

        public Type GetPropertyType()
        {
            return _jsonPropertyTypeAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Null here lets the validator's graph walk fall through to the container or serializer
        /// settings; the item variant below is consulted later in that same chain.
        /// </summary>
        public int? GetTypeNameHandling()
        {
            return _jsonPropertyTypeNameHandlingAccessor?.Invoke(_instance);
        }

        public int? GetItemTypeNameHandling()
        {
            return _jsonPropertyItemTypeNameHandlingAccessor?.Invoke(_instance);
        }
    }
}
