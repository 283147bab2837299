/*
 * Walks a model object graph by reflection and collects its string and char-array leaves as
 * BodyParsingInput records, each tagged with a member name and a slash-separated path. The public
 * ProcessModelObject lets JTokenReflection handle JSON tokens first, unwraps a single-element
 * object array, then starts the private recursive ProcessModelObject, which sends each value to
 * the simple, collection or complex handler. One ProcessingData per public call carries the shared
 * walk state: current name and path, depth, error count, results and visited objects. Depth,
 * result and error limits come from configuration and are reloaded on ConfigChanged until Dispose
 * detaches the handler. Inside the walk, exceptions are counted and logged rather than propagated.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LanlaTra.Sensors.BodyParsing
{
    /// <summary>
    /// The constructor subscribes to the configuration's ConfigChanged event, so Dispose must be
    /// called to release that subscription.
    /// </summary>
    public class TypeReflection : IDisposable
    {
        /// <summary>
        /// Mutable state for one walk. ProcessComplexTypeImpl sets Name and ObjectGraphPath before
        /// visiting each member, and ProcessComplexType restores them afterwards.
        /// </summary>
        private class ProcessingData
        {
            /// <summary>
            /// Empty at the root, so a root-level string gets the name "input" from
            /// AddStringResult.
            /// </summary>
            public string Name { get; set; }
            public string ObjectGraphPath { get; set; }
            /// <summary>
            /// Incremented on entry to the recursive ProcessModelObject and decremented in its
            /// finally block, so the root object is visited at depth 1.
            /// </summary>
            public int Depth { get; set; }

            /// <summary>
            /// Counts exceptions caught at any level. Once it exceeds the configured maximum, every
            /// later nested call stops at the limit check.
            /// </summary>
            public int Errors { get; set; }
            /// <summary>
            /// The same list the public method returns; every handler appends to it directly.
            /// </summary>
            public List<BodyParsingInput> Results { get; }
            /// <summary>
            /// This set lives for the whole walk and entries are never removed. An object reached
            /// by two different paths is walked only once, not just on cycles. It compares by
            /// reference, not by the objects' own Equals and GetHashCode.
            /// </summary>
            public HashSet<Object> ObjectsProcessed { get; }
            public bool AssessEnabled { get; }
            /// <summary>
            /// Keeps the 50%-of-limits trace message to once per walk.
            /// </summary>
            public bool ApproachingLimitWarningLogged { get; set; }

            public ProcessingData(List<BodyParsingInput> results, bool assessEnabled)
            {
                Name             = String.Empty;
                ObjectsProcessed = new HashSet<Object>(new ObjectReferenceComparer());
                Results          = results;
                AssessEnabled    = assessEnabled;
                ObjectGraphPath  = String.Empty;
                Errors           = 0;
                Depth            = 0;
                ApproachingLimitWarningLogged = false;
            }
        }

        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any GetHashCode override, so the hash agrees with
        /// ReferenceEquals.
        /// </summary>
        private sealed class ObjectReferenceComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger("TypeReflection");

        /// <summary>
        /// These are compared with == against the exact type passed in, so subclasses or other
        /// generic instantiations do not match.
        /// </summary>
        private static readonly Type ObjectType       = typeof(object);
        private static readonly Type StringType       = typeof(string);
        private static readonly Type CharArrayType    = typeof(char[]);
        private static readonly Type StringListType   = typeof(List<string>);
        private static readonly Type StringArrayType  = typeof(string[]);
        private static readonly Type ObjectArrayType  = typeof(object[]);
        private static readonly Type KeyValuePairType = typeof(KeyValuePair<string, string>);

        /// <summary>
        /// Types treated as opaque leaves: values of these exact types are skipped entirely.
        /// Because object is listed, callers swap in the runtime type wherever the declared type is
        /// object.
        /// </summary>
        private static readonly List<Type> SafeTypes = new List<Type>
        {
            typeof(DateTime),
            typeof(DateTimeOffset),
            typeof(Guid),
            typeof(Version),
            typeof(TimeSpan),
            typeof(decimal),
            typeof(object),
            typeof(Type)
        };

        /// <summary>
        /// Used only when the caller asks for duplicates to be removed.
        /// </summary>
        private readonly DistinctBodyInputsComparer _duplicateItemComparer = new DistinctBodyInputsComparer();

        private readonly IPropAndFieldInfoCache _propAndFieldInfoCache;
        private readonly IConfiguration _config;
        /// <summary>
        /// When false, char arrays are still consumed (not walked), but they add no result.
        /// </summary>
        private readonly bool           _shouldAddCharArrayResults;
        /// <summary>
        /// The limits are read on every check, so a ConfigChanged update also applies to a walk
        /// already in progress.
        /// </summary>
        private          int            _maxDepth;
        private          int            _maxSourceCount;

        private int _maxErrorCount;

        public TypeReflection(IPropAndFieldInfoCache propAndFieldInfoCache, IConfiguration config,
                              bool                   shouldAddCharArrayResults)
        {
            _propAndFieldInfoCache     = propAndFieldInfoCache;
            _config                    = config;
            _shouldAddCharArrayResults = shouldAddCharArrayResults;
            _maxDepth                  = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
            _maxSourceCount            = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
            _maxErrorCount             = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");
            _config.ConfigChanged      += OnConfigChanged;
        }

        /// <summary>
        /// Returns an empty list for null input. Each call builds its own ProcessingData, so the
        /// visited set and counters never carry over between calls.
        /// </summary>
        public List<BodyParsingInput> ProcessModelObject(Object modelObject, bool assessEnabled, Boolean removeDuplicates = false)
        {
            String                  originalObjectKey = null;
            var results               = new List<BodyParsingInput>();
            if (modelObject == null)
            {
                return results;
            }

            Object currentObject = null;
            // When the input is a JSON token, the token itself becomes currentObject and the
            // reflection walk is skipped.
            if (JTokenReflection.ProcessJsonToken(modelObject, results, assessEnabled))
            {
                currentObject = modelObject;
            }
            else
            {
                // A one-element object[] is replaced by its element, so the OriginalObject key
                // names the element's type; arrays of any other length are walked as arrays. If
                // that single element is null, nothing is walked and no key is set.
                currentObject = modelObject is object[] {Length: 1} objArray ? objArray[0] : modelObject;

                if (currentObject != null)
                {
                    var data = new ProcessingData(results, assessEnabled);
                    ProcessModelObject(currentObject, currentObject.GetType(), data);
                }
            }

            if (assessEnabled && currentObject != null)
            {
                if (results.Count > 0)
                {
                    // The key uses the object's own GetHashCode, unlike the visited set. For a
                    // type whose full name is A.B and whose hash is 42, the key is "A.B@42".
                    originalObjectKey = $"{currentObject.GetType().FullName}@{currentObject.GetHashCode()}";
                    foreach (var result in results)
                    {
                        // Results added by JTokenReflection get the key as well.
                        result.OriginalObject = originalObjectKey;
                    }
                }
            }

            if (removeDuplicates && results.Count > 0)
            {
                return results.Distinct(_duplicateItemComparer).ToList();
            }

            return results;
        }

        /// <summary>
        /// Returns false for enums, primitives such as int, bool or char, pointers, and the exact
        /// SafeTypes entries. String is not primitive, so it returns true.
        /// </summary>
        public static bool ShouldTypeBeAnalyzed(Type type)
        {
            if (type.IsEnum || type.IsPrimitive || type.IsPointer || SafeTypes.Contains(type))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Changes to other keys are ignored. Otherwise all three limits are reread together.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("agent.dotnet.model_binding.max_tree_depth",
                                     "agent.dotnet.model_binding.max_source_count",
                                     "agent.dotnet.model_binding.max_error_count") is false)
            {
                return;
            }

            _maxDepth       = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
            _maxSourceCount = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
            _maxErrorCount  = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");
        }

        /// <summary>
        /// The order of steps is: null check, leaf-type check, visited check, JSON check, limit
        /// checks, then dispatch to the simple, collection and complex handlers.
        /// </summary>
        private void ProcessModelObject(object modelObject, Type type, ProcessingData data)
        {
            try
            {
                // Done before any early return so that the finally block's decrement always
                // balances it.
                data.Depth++;

                if (modelObject == null || type == null)
                {
                    return;
                }

                // Leaf types return before being added to the visited set.
                if (!ShouldTypeBeAnalyzed(type))
                {
                    return;
                }

                // Strings are exempt, so the same string instance reached through two members is
                // reported each time. Any other instance seen before stops here with a warning.
                if (data.ObjectsProcessed.Contains(modelObject))
                {
                    if (type != StringType)
                    {
                        Logger.Warn("ProcessModelObject unable to continue, as the Object has already been processed " +
                                    "(possible Circular Reference was detected)." +
                                    $"Object: {modelObject.GetType().Name}, Path: '{data.ObjectGraphPath}', Depth: {data.Depth}");
                        return;
                    }
                }

                data.ObjectsProcessed.Add(modelObject);

                // Unlikely for Json objects to be present (normally only strings), but perform this check before the slow analysis
                if (JTokenReflection.ProcessJsonToken(modelObject, data.Results, data.AssessEnabled))
                {
                    return;
                }
                
                // The comparisons are strict, so a value equal to a maximum still proceeds. With a
                // maximum depth of 10, a call at depth 11 stops. Results are counted only here, so
                // a single string list can push the count past the maximum.
                if (data.Depth > _maxDepth || data.Results.Count > _maxSourceCount || data.Errors > _maxErrorCount )
                {
                    Logger.Warn($"ProcessModelObject unable to continue, Results: {data.Results.Count} (Max: {_maxSourceCount}), " +
                                $"Depth: {data.Depth} (Max: {_maxDepth}, Errors: {data.Errors} (Max: {_maxErrorCount})");
                    return;
                }

                // This uses integer division: with a maximum of 5 the half is 2, so depth 3
                // already counts as approaching the limit.
                var approachingLimit = (data.Depth        > _maxDepth       / 2) ||
                                       (data.Results.Count > _maxSourceCount / 2) ||
                                       (data.Errors         > _maxErrorCount  / 2 );
                if (!data.ApproachingLimitWarningLogged && approachingLimit)
                {
                    Logger.Trace(() => "ProcessModelObject processing will continue, but 50% of the Max limits have been reached, " +
                                       $"Results: {data.Results.Count} (Max: {_maxSourceCount}), Depth: {data.Depth} (Max: {_maxDepth}), Errors: {data.Errors} (Max: {_maxErrorCount})");
                    data.ApproachingLimitWarningLogged = true;
                }

                // The order of checks matters: strings and char arrays before collections, and
                // collections before member-by-member reflection.
                if (TryProcessSimpleType(modelObject, type, data))
                {
                    return;
                }

                if (TryProcessCollectionType(modelObject, type, data))
                {
                    return;
                }

                ProcessComplexType(modelObject, type, data);
            }
            catch (Exception ex)
            {
                // The error is recorded and the finally block still restores Depth.
                data.Errors++;

                Logger.Trace(ex, "Error while processing in ProcessModelObject");
                Logger.Trace(() => $"ProcessModelObject Error: {ex.Message}, whilst processing {modelObject?.GetType().Name ?? "<null>"} " +
                             $"({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            }
            finally
            {
                data.Depth--;
            }
        }

        /// <summary>
        /// Returns true when the value has been fully handled, even if no result was added.
        /// </summary>
        private bool TryProcessSimpleType(Object modelObject, Type type, ProcessingData data)
        {
            if (type == StringType)
            {
                AddStringResult(data.Name, (string) modelObject, data);
                return true;
            }

            if (type == CharArrayType)
            {
                if (_shouldAddCharArrayResults)
                {
                    AddCharArrayResult((char[]) modelObject, data);
                }
                return true;
            }

            if (type == KeyValuePairType)
            {
                // Produces two results. For member Headers holding ("Accept", "text/html"), it
                // adds Name "Headers" with Value "Accept", then Name "Accept" with Value
                // "text/html".
                var kvp = (KeyValuePair<string, string>) modelObject;
                AddStringResult($"{data.Name}", kvp.Key, data);
                AddStringResult(kvp.Key, kvp.Value, data);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the value was consumed as a collection. False lets the caller fall
        /// through to ProcessComplexType.
        /// </summary>
        private bool TryProcessCollectionType(object modelObject, Type type, ProcessingData data)
        {
            // Only exact List<string> or string[]. The elements are added directly, with no
            // visited or limit check per element.
            if (type == StringListType || type == StringArrayType)
            {
                ProcessStringEnumerable(modelObject, data);
                return true;
            }

            // Elements of an object[] are walked with their own runtime types.
            if (type == ObjectArrayType)
            {
                ProcessObjectArray(modelObject, data);
                return true;
            }

            // Reference-type arrays such as Foo[] pass the object[] cast by array covariance and
            // are walked with the declared element type. Value-type arrays such as int[] are not
            // object[] and only produce a trace.
            if (type.IsArray)
            {
                ProcessObjectArray(modelObject, data, type.GetElementType());
                return true;
            }

            // Matches any type whose own or base type is generic. A match that is not an
            // ICollection is logged and still reported as handled, so its members are not walked.
            if (HasGenericsInAnyParent(type, out var genericParent))
            {
                if (modelObject is ICollection genericCollection)
                {
                    ProcessGenericCollectionType(genericCollection, genericParent, data);
                }
                else
                {
                    Logger.Trace(() => $"TryProcessCollectionType unable to process Generic Type {modelObject.GetType().Name} ({type.Name}), " +
                                       $"{data.Name}, {data.ObjectGraphPath}");
                }
                return true;
            }

            // Non-generic enumerables such as ArrayList are walked item by item with each item's
            // runtime type.
            if ((typeof(IEnumerable).IsAssignableFrom(type)))
            {
                if (!(modelObject is IEnumerable enumerableObj))
                {
                    return false;
                }

                foreach (var item in enumerableObj)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    ProcessModelObject(item, item.GetType(), data);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Saves and restores Name and ObjectGraphPath around the member walk. Without this, when a
        /// list holds an object followed by a string, the string would take the object's last
        /// member name.
        /// </summary>
        private void ProcessComplexType(Object modelObject, Type type, ProcessingData data)
        {
            var oldName            = data.Name;
            var currentObjectGraph = data.ObjectGraphPath;

            try
            {
                // The entry path is passed in so that each member's path builds on the parent's
                // path and not on a sibling's.
                ProcessComplexTypeImpl(modelObject, type, data, currentObjectGraph);
            }
            catch (Exception ex)
            {
                data.Errors++;

                Logger.Trace(ex, "Error while processing in ProcessComplexType");
                Logger.Trace(() => $"ProcessComplexType Error: {ex.Message}, whilst processing {modelObject?.GetType().Name ?? "<null>"} " +
                             $"({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            }
            finally
            {
                // Restore name before leaving
                data.Name            = oldName;
                data.ObjectGraphPath = currentObjectGraph;
            }
        }

        /// <summary>
        /// Every item is named after the current member. Null and empty items are dropped by
        /// AddStringResult.
        /// </summary>
        private static void ProcessStringEnumerable(Object modelObject, ProcessingData data)
        {
            if (!(modelObject is IEnumerable<string> stringEnumerableObj))
            {
                Logger.Trace(() => $"ProcessStringEnumerable unable to process {modelObject.GetType().Name}, " +
                                   $"{data.Name}, {data.ObjectGraphPath}");
                return;
            }

            foreach (var item in stringEnumerableObj)
            {
                AddStringResult(data.Name, item, data);
            }
        }

        /// <summary>
        /// With no elementType, each item uses its runtime type. With one, a Base[] holding a
        /// Derived instance is walked using only Base's members, because the member lookup uses the
        /// type passed in.
        /// </summary>
        private void ProcessObjectArray(object modelObject, ProcessingData data, Type elementType = null)
        {
            if (!(modelObject is object[] objArray))
            {
                Logger.Trace(() => $"ProcessObjectEnumerable unable to process {modelObject.GetType().Name}, " +
                                   $"{data.Name}, {data.ObjectGraphPath}");
                return;
            }

            for (int i = 0; i < objArray.Length; i++)
            {
                var item = objArray[i];
                if (item != null)
                {
                    ProcessModelObject(item, elementType ?? item.GetType(), data);
                }
            }
        }

        /// <summary>
        /// type is the generic parent from HasGenericsInAnyParent, so its arguments drive the walk.
        /// A single argument means an item list. Two arguments are handled only for exact
        /// Dictionary or ReadOnlyDictionary definitions. Anything else is only logged.
        /// </summary>
        private void ProcessGenericCollectionType(ICollection collection, Type type, ProcessingData data)
        {
            var genericArguments = type.GetGenericArguments();

            if (genericArguments.Length == 1)
            {
                var type0 = genericArguments[0];

                foreach (var listItem in collection)
                {
                    if (listItem is null)
                    {
                        continue;
                    }

                    // An element type of object would be dropped as a SafeTypes leaf, so the
                    // runtime type is used instead.
                    var childDynamicType = type0 == ObjectType ? listItem.GetType() : type0;
                    ProcessModelObject(listItem, childDynamicType, data);
                }
            }
            else if (genericArguments.Length == 2 &&
                     (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) ||
                      type.GetGenericTypeDefinition() == typeof(ReadOnlyDictionary<,>)))
            {
                var type0 = genericArguments[0];
                var type1 = genericArguments[1];

                bool type0IsObject, type1IsObject, type0ShouldBeAnalyzed,  type1ShouldBeAnalyzed;

                type0IsObject          = type0       == ObjectType;
                // Decided once for all entries. For example, Dictionary<int, string> skips every
                // key and walks every value as a string.
                type0ShouldBeAnalyzed  = type0IsObject || ShouldTypeBeAnalyzed(type0);
                type1IsObject          = type1       == ObjectType;
                type1ShouldBeAnalyzed  = type1IsObject || ShouldTypeBeAnalyzed(type1);

                // Both accepted generic definitions implement non-generic IDictionary, so the cast
                // yields DictionaryEntry items.
                foreach (DictionaryEntry dictItem in (IDictionary) collection)
                {
                    if (type0ShouldBeAnalyzed)
                    {
                        if (dictItem.Key != null)
                        {
                            var dynamicKeyType = type0IsObject ? dictItem.Key.GetType() : type0;
                            // Keys and values both keep the current Name, so string keys and
                            // values are reported under the dictionary member's name.
                            ProcessModelObject(dictItem.Key, dynamicKeyType, data);
                        }
                    }

                    if (type1ShouldBeAnalyzed)
                    {
                        if (dictItem.Value != null)
                        {
                            var dynamicValueType = type1IsObject ? dictItem.Value.GetType() : type1;
                            ProcessModelObject(dictItem.Value, dynamicValueType, data);
                        }
                    }
                }
            }
            else
            {
                Logger.Trace(() => $"ProcessGenericCollectionType unable to process {collection.GetType().Name} ({type.Name}), " +
                                   $"{data.Name}, {data.ObjectGraphPath}");
            }
        }

        /// <summary>
        /// Null or empty values add nothing. An empty name becomes "input". No limit is checked
        /// here.
        /// </summary>
        private static void AddStringResult(string name, string modelObject, ProcessingData data)
        {
            if (string.IsNullOrEmpty(modelObject))
            {
                return;
            }

            BodyParsingInput result = new BodyParsingInput(BodyParsingInputType.String, name, data.ObjectGraphPath);
            result.Value = modelObject;
            if (string.IsNullOrEmpty(result.Name))
            {
                result.Name = "input";
            }

            data.Results.Add(result);
        }

        /// <summary>
        /// Stores the array reference itself. Unlike AddStringResult, an empty name is kept as is.
        /// </summary>
        private static void AddCharArrayResult(char[] modelObject, ProcessingData data)
        {
            if (modelObject == null || modelObject.Length == 0)
            {
                return;
            }

            var result = new BodyParsingInput(BodyParsingInputType.CharArray, data.Name, data.ObjectGraphPath)
            {
                CharArray = modelObject
            };
            data.Results.Add(result);
        }

        /// <summary>
        /// Only the first level is prefixed with the type name: root type Order with member
        /// Customer gives "Order/Customer", and a nested member Name then gives
        /// "Order/Customer/Name".
        /// </summary>
        private static string GetNewObjectGraphPath(string objectGraphPath, string typeName, string itemName)
        {
            if (string.IsNullOrEmpty(objectGraphPath))
            {
                return typeName + "/" + itemName;
            }

            return objectGraphPath + "/" + itemName;
        }

        /// <summary>
        /// Follows only the base-class chain, not interfaces. A non-generic class deriving from
        /// List&lt;Foo&gt; yields List&lt;Foo&gt;, but a class that only implements
        /// IEnumerable&lt;Foo&gt; yields no match.
        /// </summary>
        private static bool HasGenericsInAnyParent(Type type, out Type genericParent)
        {
            while (type != null)
            {
                if (type.IsGenericType)
                {
                    genericParent = type;
                    return true;
                }

                type = type.BaseType;
            }

            genericParent = null;
            return false;
        }

        /// <summary>
        /// After this, limit changes are no longer picked up by this instance.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
        /// <summary>
        /// Reads fields only, including auto-property backing fields; the property list only
        /// decides visibility and names. Computed properties without a backing field are never
        /// read. Nothing is walked if either list is null.
        /// </summary>
        private void ProcessComplexTypeImpl(object modelObject, Type type, ProcessingData data, string currentObjectGraph)
        {
            PropAndFieldInfo info = _propAndFieldInfoCache.GetPropAndFieldInfoForType(type);

            if (info != null)
            {
                var fields   = info.AllProperties;
                var fields2 = info.AllFields;

                if (fields != null && fields2 != null)
                {
                    foreach (var field in fields2)
                    {
                        try
                        {
                            // Reads the field directly, so no property getter runs.
                            var value = field.GetValue(modelObject);

                            if (value == null)
                            {
                                continue;
                            }

                            var fieldName              = field.Name;
                            var hasPublicGetterOrField = true;

                            //if no public getter found then don't include in body parsing
                            if (fieldName.StartsWith("<") && fieldName.EndsWith(">k__BackingField"))
                            {
                                // For "<Email>k__BackingField" (22 characters), the length is 22 -
                                // 1 - 16 = 5, which gives "Email".
                                var length   = fieldName.Length - "<".Length - ">k__BackingField".Length;
                                var propName = fieldName.Substring(1, length);
                                foreach (var prop in fields)
                                {
                                    if (prop.Name == propName)
                                    {
                                        // Auto-properties without a public getter are excluded.
                                        // Plain fields are always included whatever their
                                        // accessibility, and a backing field with no matching
                                        // property keeps its raw name.
                                        if (!prop.IsPublicGetter)
                                        {
                                            hasPublicGetterOrField = false;
                                        }

                                        fieldName = prop.Name;
                                        break;
                                    }
                                }
                            }

                            if (hasPublicGetterOrField)
                            {
                                // Each member sets its own name and path from the parent's entry
                                // path. ProcessComplexType restores both when the whole object is
                                // done.
                                data.Name            = fieldName;
                                data.ObjectGraphPath = GetNewObjectGraphPath(currentObjectGraph, type.Name,
                                                                             data.Name);
                                // The declared field type is passed unless it is object, in which
                                // case the runtime type of the value is used.
                                var fieldType = field.FieldType == ObjectType ? value.GetType() : field.FieldType;
                                ProcessModelObject(value, fieldType, data);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catching per field lets the remaining fields of the same object
                            // still be walked.
                            data.Errors++;

                            Logger.Trace(ex, "Error while processing in ProcessComplexTypeImpl");
                            Logger.Trace(() => $"ProcessComplexTypeImpl Error: {ex.Message}, whilst processing Field '{field.Name}' in " +
                                               $"{modelObject?.GetType().Name ?? "<null>"} " +
                                               $"({type.Name}), {data.Name}, {data.ObjectGraphPath}");
                        }
                    }
                }
            }
        }
    }
}
