using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    /// <summary>
    /// Accessor for the JsonProperty class for programmatically getting property values.
    /// </summary>
    public class JsonPropertyAccessor
    {
        /// <summary>
        /// Held as object so property metadata can be read without a compile-time dependency on the
        /// JSON library.
        /// </summary>
        private readonly object _instance;

        /// <summary>
        /// Each accessor is optional; a null accessor makes its getter return null instead of
        /// throwing.
        /// </summary>
        private readonly Func<object, string> _jsonPropertyNameAccessor;
        private readonly Func<object, Type> _jsonPropertyTypeAccessor;
        /// <summary>
        /// Type-name handling is carried as a nullable int rather than the library's enum, so
        /// callers compare raw enum values and treat null as not set or unavailable.
        /// </summary>
        private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
        /// <summary>
        /// Item handling applies to the elements of collection properties, separately from the
        /// property's own handling, so both must be checked to catch unsafe settings.
        /// </summary>
        private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonPropertyAccessor"/> class.
        /// </summary>
        /// <param name="instance">Instance of JsonProperty class</param>
        /// <param name="jsonPropertyNameAccessor">Function to get a JsonProperty name</param>
        /// <param name="jsonPropertyTypeAccessor">Function to get a JsonProperty type</param>
        /// <param name="jsonPropertyTypeNameHandlingAccessor">Function to get a JsonProperty's TypeNameHandling</param>
        /// <param name="jsonPropertyItemTypeNameHandlingAccessor">Function to get a JsonProperty's ItemTypeNameHandling</param>
        public JsonPropertyAccessor(object instance, 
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
        /// Gets the property's name.
        /// </summary>
        /// <returns>The property's name.</returns>
        public string GetPropertyName()
        {
            return _jsonPropertyNameAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets the property's type.
        /// </summary>
        /// <returns>The property's type.</returns>
        public Type GetPropertyType()
        {
            return _jsonPropertyTypeAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets the property's TypeNameHandling
        /// </summary>
        /// <returns>The property's TypeNameHandling.</returns>
        public int? GetTypeNameHandling()
        {
            // Null here means either no accessor was supplied or the property has no explicit
            // setting; callers cannot tell these apart.
            return _jsonPropertyTypeNameHandlingAccessor?.Invoke(_instance);
        }

        /// <summary>
        /// Gets the property's ItemTypeNameHandling.
        /// </summary>
        /// <returns>The property's ItemTypeNameHandling.</returns>
        public int? GetItemTypeNameHandling()
        {
            return _jsonPropertyItemTypeNameHandlingAccessor?.Invoke(_instance);
        }
    }
}
