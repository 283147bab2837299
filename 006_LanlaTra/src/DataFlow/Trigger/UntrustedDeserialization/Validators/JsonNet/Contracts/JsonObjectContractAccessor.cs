/*
 * Wraps a Json.NET object contract, adding late-bound access to its property list and its
 * constructor-parameter lookup on top of the container accessor. Raw objects returned by the
 * reflection delegates are passed through the property accessor factory, so callers get
 * JsonPropertyAccessor wrappers or null instead of Json.NET objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonObjectContractAccessor : JsonContainerContractAccessor
    {
        /// <summary>
        /// Turns each raw Json.NET property object into a JsonPropertyAccessor.
        /// </summary>
        private readonly Func<object, JsonPropertyAccessor> _jsonPropertyAccessorFactory;
        private readonly Func<object, IEnumerable> _jsonObjectContractPropertiesAccessor;
        private readonly Func<object, string, object> _getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor;

        public JsonObjectContractAccessor(object instance,
            Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor,
            Func<object, JsonPropertyAccessor> jsonPropertyAccessorFactory,
            Func<object, IEnumerable> jsonObjectContractPropertiesAccessor,
            Func<object, string, object> getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor)
            : base(instance, jsonContainerContractItemTypeNameHandlingAccessor)
        {
            _jsonPropertyAccessorFactory = jsonPropertyAccessorFactory;
            _jsonObjectContractPropertiesAccessor = jsonObjectContractPropertiesAccessor;
            _getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor = getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor;
        }

        public IEnumerable<JsonPropertyAccessor> GetProperties()
        {
            // Enumeration is deferred, so this delegate runs on the first MoveNext; a missing
            // delegate or a null collection gives an empty sequence.
            var jsonProperties = _jsonObjectContractPropertiesAccessor?.Invoke(Instance);
            if (jsonProperties == null)
            {
                yield break;
            }

            foreach (var jsonProperty in jsonProperties)
            {
                yield return _jsonPropertyAccessorFactory.Invoke(jsonProperty);
            }
        }

        public JsonPropertyAccessor CreatorParametersGetClosestMatchProperty(string parameterName)
        {
            // Null when the delegate is unbound or no property matches parameterName; otherwise
            // the raw match is wrapped by the factory.
            var retval = _getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor?.Invoke(Instance, parameterName);
            if (retval == null)
            {
                return null;
            }
            return _jsonPropertyAccessorFactory.Invoke(retval);
        }
    }
}
