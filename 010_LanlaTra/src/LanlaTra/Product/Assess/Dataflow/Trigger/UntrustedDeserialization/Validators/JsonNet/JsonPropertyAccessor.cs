/*
 * Exposes the name, type and two type-name-handling values of an untyped property object through
 * delegates supplied by the caller, each invoked with the stored instance. Each getter returns
 * null when its delegate was not supplied, so a caller can build the accessor with only the
 * delegates it can provide.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet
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
            _instance = instance;
            _jsonPropertyNameAccessor = jsonPropertyNameAccessor;
            _jsonPropertyTypeAccessor = jsonPropertyTypeAccessor;
            _jsonPropertyTypeNameHandlingAccessor = jsonPropertyTypeNameHandlingAccessor;
            _jsonPropertyItemTypeNameHandlingAccessor = jsonPropertyItemTypeNameHandlingAccessor;
        }

        public string GetPropertyName()
        {
            return _jsonPropertyNameAccessor?.Invoke(_instance);
        }

        public Type GetPropertyType()
        {
            return _jsonPropertyTypeAccessor?.Invoke(_instance);
        }

        public int? GetTypeNameHandling()
        {
            // A null from the delegate is passed through unchanged, just like the null returned
            // for a missing delegate, so callers cannot tell these two cases apart.
            if(_jsonPropertyTypeNameHandlingAccessor == null)
            {
                return null;
            }

            return _jsonPropertyTypeNameHandlingAccessor(_instance);
        }

        /// <summary>
        /// Same pattern as GetTypeNameHandling but through the item delegate, so the two values are
        /// read separately and can differ for one property.
        /// </summary>
        public int? GetItemTypeNameHandling()
        {
            if (_jsonPropertyItemTypeNameHandlingAccessor == null)
            {
                return null;
            }

            return _jsonPropertyItemTypeNameHandlingAccessor(_instance);
        }
    }
}
