/*
 * Wraps an untyped object contract and turns its raw property objects into JsonPropertyAccessor
 * instances through a required factory delegate. Two optional delegates supply the property list
 * and a closest-match lookup by creator parameter name. The results of both are passed through the
 * same factory.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts
{
    public class JsonObjectContractAccessor : JsonContainerContractAccessor
    {
        private readonly Func<object, JsonPropertyAccessor> _jsonPropertyAccessorFactory;

        private readonly Func<object, IEnumerable>? _jsonObjectContractPropertiesAccessor;

        private readonly Func<object, string, object?>? _getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor;

        public JsonObjectContractAccessor(object instance, Func<object, int?>? jsonContainerContractItemTypeNameHandlingAccessor,
            Func<object, JsonPropertyAccessor> jsonPropertyAccessorFactory, Func<object, IEnumerable>? jsonObjectContractPropertiesAccessor,
            Func<object, string, object?>? getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor)
            : base(instance, jsonContainerContractItemTypeNameHandlingAccessor)
        {
            _jsonPropertyAccessorFactory = jsonPropertyAccessorFactory;
            _jsonObjectContractPropertiesAccessor = jsonObjectContractPropertiesAccessor;
            _getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor = getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor;
        }

        public IEnumerable<JsonPropertyAccessor> GetProperties()
        {
            // The method is an iterator, so the delegate runs only when enumeration starts and
            // runs again on each enumeration; a missing delegate or a result that is not an
            // IEnumerable, including null, yields an empty sequence.
            if (_jsonObjectContractPropertiesAccessor?.Invoke(Instance) is not IEnumerable properties)
            {
                yield break;
            }

            foreach (var property in properties)
            {
                // Each raw property is wrapped lazily as the caller advances, so the factory is
                // called once per item actually enumerated.
                yield return _jsonPropertyAccessorFactory(property);
            }
        }

        public JsonPropertyAccessor? CreatorParametersGetClosestMatchProperty(string parameterName)
        {
            var jsonProperty = _getJsonObjectCreatorParametersGetClosestMatchPropertyAccessor?.Invoke(Instance, parameterName);

            // Null comes back both when no lookup delegate was supplied and when the lookup finds
            // no match, and in either case the factory is not called.
            if (jsonProperty == null)
            {
                return null;
            }

            return _jsonPropertyAccessorFactory(jsonProperty);
        }
    }
}
