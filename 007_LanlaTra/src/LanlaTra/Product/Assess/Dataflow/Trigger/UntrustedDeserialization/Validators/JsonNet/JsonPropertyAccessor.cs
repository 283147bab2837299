/*
 * Reads a property object's name, type and two type-name-handling settings through delegates
 * supplied at construction, each getter passing the held instance to its own delegate. The object
 * is kept untyped, so only the delegates know its real shape. Any delegate left null makes its
 * getter return null rather than throw, so every caller must handle null results.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    public class JsonPropertyAccessor
    {
        private readonly object _instance;

        private readonly Func<object, string> _jsonPropertyNameAccessor;

        private readonly Func<object, Type> _jsonPropertyTypeAccessor;

        /// <summary>
        /// Kept as int? so that null covers both a missing delegate and a delegate that itself
        /// reports no value.
        /// </summary>
        private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;

        /// <summary>
        /// Same nullable form as the delegate above, read by GetItemTypeNameHandling instead of
        /// GetTypeNameHandling.
        /// </summary>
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
            return _jsonPropertyTypeNameHandlingAccessor?.Invoke(_instance);
        }

        public int? GetItemTypeNameHandling()
        {
            return _jsonPropertyItemTypeNameHandlingAccessor?.Invoke(_instance);
        }
    }
}
