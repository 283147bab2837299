using System;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    /// <summary>
    /// The <see cref="JsonPropertyAccessor"/> provides convenient accessors to an obscured JsonProperty instance. 
    /// </summary>
    public class JsonPropertyAccessor
    {
        /// <summary>
        /// The property is held as object so this class does not reference the serializer's types.
        /// Each getter passes this instance to its delegate.
        /// </summary>
        private readonly object _instance;
        private readonly Func<object, string> _jsonPropertyNameAccessor;
        private readonly Func<object, Type> _jsonPropertyTypeAccessor;
        /// <summary>
        /// These delegates return int? themselves, so null can come from the delegate as well as
        /// from an absent one.
        /// </summary>
        private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
        private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;

        /// <summary>
        /// Creates a <see cref="JsonPropertyAccessor"/>.
        /// </summary>
        /// <param name="instance">The actual JsonProperty instance.</param>
        /// <param name="jsonPropertyNameAccessor">The accessor for the JsonProperty Name.</param>
        /// <param name="jsonPropertyTypeAccessor">The accessor for the JsonProperty PropertyType.</param>
        /// <param name="jsonPropertyTypeNameHandlingAccessor">The accessor for the JsonProperty TypeNameHandling.</param>
        /// <param name="jsonPropertyItemTypeNameHandlingAccessor">The accessor for the JsonProperty ItemTypeNameHandling.</param>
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
        
        /// <summary>
        /// Gets a JsonProperty's Name property.
        /// </summary>
        /// <returns>JsonProperty.Name or null if the accessor is null.</returns>
        public string GetPropertyName()
        {
            // The result is null both when no delegate was given and when the property has no
            // name.
            return _jsonPropertyNameAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets a JsonProperty's PropertyType property.
        /// </summary>
        /// <returns>JsonProperty.PropertyType or null if the accessor is null.</returns>
        public Type GetPropertyType()
        {
            return _jsonPropertyTypeAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets a JsonProperty's TypeNameHandling property.
        /// </summary>
        /// <returns>JsonProperty.TypeNameHandling or null if the accessor is null.</returns>
        public int? GetTypeNameHandling()
        {
            // A null result means either no delegate was given or the property sets no
            // TypeNameHandling of its own. Callers cannot distinguish the two.
            return _jsonPropertyTypeNameHandlingAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets a JsonProperty's ItemTypeNameHandling property.
        /// </summary>
        /// <returns>JsonProperty.ItemTypeNameHandling or null if the accessor is null.</returns>
        public int? GetItemTypeNameHandling()
        {
            // This setting governs the items held by the property rather than the property value,
            // so it is read separately from TypeNameHandling.
            return _jsonPropertyItemTypeNameHandlingAccessor?.Invoke(_instance);
        }
    }
}
