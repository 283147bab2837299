/*
 * Wraps a Json.NET object contract held as a plain object and reads its members only through
 * delegates supplied at construction. Each raw property object that these delegates return is
 * wrapped by jsonPropertyAccessorFactory. Callers therefore see JsonPropertyAccessor values rather
 * than the underlying contract types.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts {
    public class JsonObjectContractAccessor : JsonContainerContractAccessor {
        private readonly Func<object, JsonPropertyAccessor> jsonPropertyAccessorFactory;
        private readonly Func<object, IEnumerable> jsonObjectContractPropertiesAccessor;
        private readonly Func<object, string, object> getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor;

        public JsonObjectContractAccessor(object instance,
                                          Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor,
                                          Func<object, JsonPropertyAccessor> jsonPropertyAccessorFactory,
                                          Func<object, IEnumerable> jsonObjectContractPropertiesAccessor,
                                          Func<object, string, object> getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor) : base(instance, jsonContainerContractItemTypeNameHandlingAccessor) {
            this.jsonPropertyAccessorFactory = jsonPropertyAccessorFactory;
            this.jsonObjectContractPropertiesAccessor = jsonObjectContractPropertiesAccessor;
            this.getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor = getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor;
        }

        /// <summary>
        /// Iterates lazily: the properties delegate runs only when enumeration starts, and a
        /// missing delegate or null result yields an empty sequence.
        /// </summary>
        public IEnumerable<JsonPropertyAccessor> GetProperties() {
            var properties = jsonObjectContractPropertiesAccessor?.Invoke(Instance);
            if (properties == null) {
                yield break;
            }
            foreach (var property in properties) {
                yield return jsonPropertyAccessorFactory(property);
            }
        }

        /// <summary>
        /// Passes the contract and the parameter name to the lookup delegate; a missing delegate or
        /// no match returns null rather than a wrapped property.
        /// </summary>
        public JsonPropertyAccessor CreatorParametersGetClosestMatchProperty(string parameterName) {
            var closestMatch = getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor?.Invoke(Instance, parameterName);
            return closestMatch == null ? null : jsonPropertyAccessorFactory(closestMatch);
        }
    }
}
