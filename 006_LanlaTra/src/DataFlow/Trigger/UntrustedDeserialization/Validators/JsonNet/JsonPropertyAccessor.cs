/*
 * Reads four values from a property object held as a plain object: its name, its type and two
 * nullable type-name-handling values, each through its own delegate given to the constructor.
 * Every getter returns null when its delegate is null instead of invoking it, so callers must
 * treat null as unknown rather than as a setting.
 */
using System;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
    /// <summary>
    ///     https://www.newtonsoft.com/json/help/html/T_Newtonsoft_Json_Serialization_JsonProperty.htm
    /// </summary>
    public class JsonPropertyAccessor
    {
        private readonly object _instance;
        private readonly Func<object, string> _jsonPropertyNameAccessor;
        private readonly Func<object, Type> _jsonPropertyTypeAccessor;
        /// <summary>
        /// This is a nullable int, so an unset handling value (null) stays distinct from a value of
        /// zero.
        /// </summary>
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
            return _jsonPropertyNameAccessor == null ? null : _jsonPropertyNameAccessor(_instance);
        }

        public Type GetPropertyType()
        {
            return _jsonPropertyTypeAccessor == null ? null : _jsonPropertyTypeAccessor(_instance);
        }

        public int? GetTypeNameHandling()
        {
            // Null here can mean either a missing delegate or a delegate that returned null;
            // callers cannot tell the two apart.
            return _jsonPropertyTypeNameHandlingAccessor == null ? null : _jsonPropertyTypeNameHandlingAccessor(_instance);
        }

        public int? GetItemTypeNameHandling()
        {
            return _jsonPropertyItemTypeNameHandlingAccessor == null ? null : _jsonPropertyItemTypeNameHandlingAccessor(_instance);
        }
    }
}
