/*
 * Decides whether a Json.NET JsonSerializer that is about to deserialize data is set up
 * defensively. One accessor factory per serializer runtime type is cached in a concurrent
 * dictionary, and it binds a reflection accessor to the live serializer. If binding fails, the
 * call is reported unsafe. With a bound accessor, the call is safe when either no contract
 * reachable from the target type ends up with type-name handling other than None, or a non-default
 * serialization binder is installed. The type walk is lazy and depth-first, so it stops at the
 * first contract with other handling, and it expands each type's properties at most once per call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class JsonNetSerializerValidator : IUntrustedDeserializationValidator
    {
        /// <summary>
        /// Keyed by serializer runtime type, so each factory's reflection setup is built once and
        /// reused across threads; under a race GetOrAdd may run the lambda more than once, but only
        /// one factory is stored.
        /// </summary>
        private readonly ConcurrentDictionary<Type, JsonSerializerAccessorFactory> _validatorFactories =
            new ConcurrentDictionary<Type, JsonSerializerAccessorFactory>();

        /// <summary>
        /// Compared with the full name of the binder's runtime type; any other non-null binder
        /// counts as a mitigation.
        /// </summary>
        private const string _defaultSerializationBind = "Newtonsoft.Json.Serialization.DefaultSerializationBinder";
        private const int _defaultTypeNameHandling = 0; // TypeNameHandling.None
        /// <summary>
        /// Depth budget for the property walk: the root call starts at 15 and the walk stops once
        /// depth drops below zero, so at most 16 nested levels are examined.
        /// </summary>
        private const int _maxEvaluateAllTypeHandleDepth = 15;

        public bool CanValidate(Type thisObjectType)
        {
            // This is an exact full-name match, so types derived from JsonSerializer are not
            // selected.
            return thisObjectType.FullName == "Newtonsoft.Json.JsonSerializer";
        }

        // Note: We don't factor the args because the method signature of deserialize is not directly related to the method signature of IsSafe.
        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // Argument 1 of the intercepted call is either the target Type itself or an instance
            // whose runtime type is used instead; a null argument leaves targetType null, which
            // AnalyzeObjectGraph treats as a separate case.
            var targetType = context.ParamArray[1] as Type ?? context.ParamArray[1]?.GetType();
            return IsSafe(thisObject, targetType);
        }

        public bool IsSafe(object thisObject, Type targetType)
        {
            var thisObjectType = thisObject.GetType();

            var isBound = _validatorFactories.GetOrAdd(thisObjectType, t => new JsonSerializerAccessorFactory(t))
                .TryBindAccessor(thisObject, out var jsonSerializerAccessor);
            // A failed bind is logged and, through the && below, reported unsafe without analysis,
            // because there is no accessor to read settings from.
            if (!isBound)
            {
                Logging.LogWarning(() =>
                    $"Failed to bind '{thisObjectType.FullName}' from '{thisObjectType.Assembly.FullName}' for reflection. " +
                    "This may result in false positives.");
            }
            
            return isBound && AnalyzeObjectGraph(jsonSerializerAccessor, targetType);
        }

        private bool AnalyzeObjectGraph(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
        {
            // With no target type there is no graph to walk, so the call is judged by the
            // serializer-wide type-name handling and the binder alone.
            if (targetType == null) return jsonSerializerAccessor.GetTypeNameHandling() == _defaultTypeNameHandling || AnalyzeSerializerBinding(jsonSerializerAccessor);
            // Both analyses run before they are combined, so the binder check and its debug log
            // happen even when type-name handling alone already proves safety; any exception while
            // resolving contracts makes the call unsafe.
            try
            {
                var res1 = AnalyzeTypeNameHandling(jsonSerializerAccessor, targetType);
                var res2 = AnalyzeSerializerBinding(jsonSerializerAccessor);

                return res1 || res2;
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Failed to render json contracts for target type {targetType}. " +
                                   $"This may cause false positives. {e}");
                return false;
            }
        }

        private bool AnalyzeTypeNameHandling(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
        {
            var typeNameHandling = jsonSerializerAccessor.GetTypeNameHandling();
            // Without a serializer-wide value there is no fallback for the walk, so the call is
            // treated as unsafe.
            if (!typeNameHandling.HasValue)
            {
                return false;
            }

            // FirstOrDefault pulls from the lazy iterator only until it finds the first record
            // whose effective handling is not None. For example, if the serializer-wide setting is
            // None but one property is marked TypeNameHandling.Auto, that property's record stops
            // the walk and the method returns false.
            var contractsToVisit =
                GetAllTypeNameContracts(jsonSerializerAccessor.GetContractResolver(), targetType, typeNameHandling.Value)
                    .FirstOrDefault(c => c.TypeNameHandlingOrDefault != _defaultTypeNameHandling);
            
            // Property records carry a declaring type and an accessor; the root record has
            // neither, so it is logged by its type alone.
            if (contractsToVisit?.MemberType != null && contractsToVisit.JsonPropertyAccessor != null)
                Logging.LogDebug(() =>
                    $"Type '{contractsToVisit.TargetType.FullName}' from " +
                    $"'{contractsToVisit.MemberType.FullName}'." +
                    $"'{contractsToVisit.JsonPropertyAccessor.GetPropertyName()}' was found to have " +
                    $"TypeNameHandling set to effectively {contractsToVisit.TypeNameHandlingOrDefault}.");
            else if (contractsToVisit != null)
                Logging.LogDebug(() =>
                    $"Type '{contractsToVisit.TargetType.FullName}' was found to have " +
                    $"TypeNameHandling set to effectively {contractsToVisit.TypeNameHandlingOrDefault}.");
            
            return contractsToVisit == null;
        }

        private IEnumerable<JsonContractTypeNameObject> GetAllTypeNameContracts(
            JsonContractResolverAccessor jsonContractResolverAccessor, Type targetType, int typeNameHandling)
        {
            // The root record has no declaring type or property, and a single visited set is
            // shared by the whole recursion.
            return GetAllTypeNameContracts(jsonContractResolverAccessor, null, targetType, null, typeNameHandling, new HashSet<Type>());
        }

        private IEnumerable<JsonContractTypeNameObject> GetAllTypeNameContracts(
            JsonContractResolverAccessor jsonContractResolverAccessor,
            Type memberType,
            Type targetType,
            JsonPropertyAccessor jsonPropertyAccessor,
            int typeNameHandling,
            HashSet<Type> visitedTypes,
            int depth = _maxEvaluateAllTypeHandleDepth)
        {
            // Stopping here leaves deeper types unexamined, so they count as safe.
            if (depth < 0)
            {
                Logging.LogWarning(() =>
                    $"When walking the input object graph, a maximum depth of {_maxEvaluateAllTypeHandleDepth} was reached. " +
                    "To protect the application, further walking of this object has been stopped. " +
                    "This may introduce untrusted deserialization false negatives.");
                yield break;
            }

            // Obtain the resolved contract for targetType
            var resolvedContractForTargetType = jsonContractResolverAccessor.ResolveContract(targetType);

            // Each reached type gets a record before the visited check, so a type reached again
            // through another property is still judged by that property's own settings. The
            // effective handling is the first non-null of these: the property's TypeNameHandling,
            // the resolved container contract's item handling, the property's item handling, then
            // the serializer-wide value.
            yield return new JsonContractTypeNameObject
            {
                MemberType = memberType,
                TargetType = targetType,
                JsonContractContainerTargetType = resolvedContractForTargetType as JsonContainerContractAccessor,
                JsonPropertyAccessor = jsonPropertyAccessor,
                TypeNameHandlingOrDefault =
                    (jsonPropertyAccessor?.GetTypeNameHandling() ?? 
                     (resolvedContractForTargetType as JsonContainerContractAccessor)?.GetItemTypeNameHandling()) ??
                     jsonPropertyAccessor?.GetItemTypeNameHandling() ??
                     typeNameHandling
            };
            
            // Do not walk the same type more than once with respect to type name assessment.
            if (visitedTypes.Contains(targetType)) yield break;
            visitedTypes.Add(targetType);

            // Only object contracts are expanded; every other contract ends its branch after its
            // own record.
            if (resolvedContractForTargetType is JsonObjectContractAccessor jsonObjectContractAccessor)
            {
                // Into each parameter and each props, get ready for another depth first walk
                foreach (var propertyAccessor in jsonObjectContractAccessor.GetProperties())
                {
                    // A creator parameter whose name matches the property takes precedence, so its
                    // settings, when present, are read instead of the property's.
                    var parameterPropertyAccessor = jsonObjectContractAccessor
                        .CreatorParametersGetClosestMatchProperty(
                            propertyAccessor.GetPropertyName());

                    var parameterOrPropertyAccessor =
                        parameterPropertyAccessor ?? propertyAccessor;

                    // The current type becomes memberType and the property's type becomes the next
                    // targetType, with one less level of depth; nested records are passed up
                    // unchanged.
                    foreach (var resultFromRecursiveCall in GetAllTypeNameContracts(jsonContractResolverAccessor,
                        targetType, propertyAccessor.GetPropertyType(), parameterOrPropertyAccessor,
                        typeNameHandling, visitedTypes, depth - 1))
                    {
                        yield return resultFromRecursiveCall;
                    }
                }
            }
        }

        private bool AnalyzeSerializerBinding(JsonSerializerAccessor jsonSerializerAccessor)
        {
            string serializeBinderFullName = null;
            // SerializationBinder is checked first, and Binder is consulted only when
            // SerializationBinder is null.
            var binder = jsonSerializerAccessor.GetSerializationBinder();
            if (binder != null)
                serializeBinderFullName = binder.GetType().FullName;
            else
            {
                var serializerBinder = jsonSerializerAccessor.GetBinder();
                if (serializerBinder != null)
                    serializeBinderFullName = serializerBinder.GetType().FullName;
            }
            
            // We treat the existence of a custom binder as a mitigation. Moreover, we only check for
            // the name of the default serialization binder and treat everything else as valid mitigation.
            // See https://newtonsoft.com/json/help/html/T_Newtonsoft_Json_Serialization_DefaultSerializationBinder.htm
            var hasDefaultSerializerBinding = serializeBinderFullName == _defaultSerializationBind;
            // Having no binder at all is not a mitigation, so a null name yields false, just as
            // the default binder does.
            var isValid = !hasDefaultSerializerBinding && serializeBinderFullName != null;
            
            if (isValid)
                Logging.LogDebug(() => $"A non-default binder '{serializeBinderFullName}' was detected, will assume protections are enabled.");
            
            return isValid;
        }

        /// <summary>
        /// Private class used to track each potential issue.
        /// </summary>
        private class JsonContractTypeNameObject
        {
            /// <summary>
            /// The target type.
            /// </summary>
            public Type TargetType { get; set; }
            
            /// <summary>
            /// The member type.
            /// </summary>
            public Type MemberType { get; set; }
            
            /// <summary>
            /// The JsonPropertyAccessor, if present.
            /// </summary>
            public JsonPropertyAccessor JsonPropertyAccessor { get; set; }

            /// <summary>
            /// The container contract of the target type, if present.
            /// </summary>
            public object JsonContractContainerTargetType { get; set; }
            
            /// <summary>
            /// The type name handling that affects this type.
            /// This will default to the serializer-wide setting.
            /// </summary>
            public int TypeNameHandlingOrDefault { get; set; }
        }
    }
}
