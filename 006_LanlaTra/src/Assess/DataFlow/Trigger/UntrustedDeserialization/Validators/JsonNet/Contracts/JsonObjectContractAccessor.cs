/*
 * Extends the container wrapper with reflection delegates that list an object contract's
 * properties and find the closest matching property for a creator parameter. Every raw property
 * object these return is wrapped through the supplied property-accessor factory, so callers only
 * ever see JsonPropertyAccessor values.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonObjectContractAccessor : JsonContainerContractAccessor
    {
        private readonly Func<object, JsonPropertyAccessor> _jsonPropertyAccessorFactory;
        private readonly Func<object, IEnumerable> _jsonObjectContractPropertiesAccessor;
        private readonly Func<object, string, object> _getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor;

        public JsonObjectContractAccessor(object instance, Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor,
            Func<object, JsonPropertyAccessor> jsonPropertyAccessorFactory,
            Func<object, IEnumerable> jsonObjectContractPropertiesAccessor,
            Func<object, string, object> getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor)
            : base(instance, jsonContainerContractItemTypeNameHandlingAccessor)
        {
            _jsonPropertyAccessorFactory = jsonPropertyAccessorFactory;
            _jsonObjectContractPropertiesAccessor = jsonObjectContractPropertiesAccessor;
            _getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor = getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor;
        }

        /// <summary>
        /// Lazy iterator: nothing is read until the sequence is enumerated, and a missing delegate
        /// or a null collection yields an empty sequence instead of throwing.
        /// </summary>
        public IEnumerable<JsonPropertyAccessor> GetProperties()
        {
            var properties = _jsonObjectContractPropertiesAccessor?.Invoke(Instance);
            if (properties == null) yield break;

            foreach (var property in properties)
            {
                var jsonPropertyAccessor = _jsonPropertyAccessorFactory.Invoke(property);
                yield return jsonPropertyAccessor;
            }
        }

        /// <summary>
        /// Returns null when the lookup delegate is absent or finds no property; otherwise the
        /// found property is wrapped in a new accessor.
        /// </summary>
        public JsonPropertyAccessor CreatorParametersGetClosestMatchProperty(string parameterName)
        {
            var jsonProperty = _getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor?.Invoke(Instance, parameterName);
            if (jsonProperty == null)
            {
                return null;
            }

            return _jsonPropertyAccessorFactory.Invoke(jsonProperty);
        }
    }
}
