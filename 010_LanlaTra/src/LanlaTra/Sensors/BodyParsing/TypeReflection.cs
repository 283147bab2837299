/*
 * Walks an object graph by reflection and collects each non-empty string it reaches, and char
 * arrays when enabled, as a BodyParsingInput tagged with a field name and a slash-separated path.
 * The public ProcessModelObject creates one ProcessingData per call and hands it to the private
 * recursive ProcessModelObject, which carries the current name, path, depth, error count, a
 * reference-identity visited set and the shared result list. Each value is offered first to
 * JTokenReflection, then to the simple-type, collection and complex-type handlers, where complex
 * types are read field by field through the injected cache. Depth, result and error limits come
 * from configuration and are reread when it changes, until Dispose detaches that handler.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using DalteNo.Configurations;
using DalteNo.Logs;
using JetBrains.Annotations;
using LanlaTra.Sensors.BodyParsing.Legacy;
using NLog;

namespace LanlaTra.Sensors.BodyParsing
{
    public class TypeReflection : IDisposable
    {
        /// <summary>
        /// Mutable state for one top-level walk. Name and ObjectGraphPath are overwritten while
        /// fields are visited and restored by ProcessComplexType, Depth rises and falls around each
        /// recursive call, and Errors and Results only grow.
        /// </summary>
        class ProcessingData
        {
            public string Name { get; set; }
            public string ObjectGraphPath { get; set; }
            public int Depth { get; set; }
            public int Errors { get; set; }
            public List<BodyParsingInput> Results { get; }
            public HashSet<object> ObjectsProcessed { get; }
            public bool AssessEnabled { get; }
            public bool ApproachingLimitWarningLogged { get; set; }

            public ProcessingData(List<BodyParsingInput> results, bool assessEnabled)
            {
                Name = string.Empty;
                ObjectGraphPath = string.Empty;
                Depth = 0;
                Errors = 0;
                Results = results;
                // The visited set uses reference identity, so two distinct objects that compare
                // equal are both walked, and an object visited twice is caught even if it
                // overrides Equals.
                ObjectsProcessed = new HashSet<object>(new ObjectReferenceComparer());
                AssessEnabled = assessEnabled;
                ApproachingLimitWarningLogged = false;
            }
        }

        /// <summary>
        /// RuntimeHelpers.GetHashCode returns the identity hash and ignores any GetHashCode
        /// override, which keeps hashing consistent with the ReferenceEquals test.
        /// </summary>
        private sealed class ObjectReferenceComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger("TypeReflection");
        private static readonly Type ObjectType;
        private static readonly Type StringType;
        private static readonly Type CharArrayType;
        private static readonly Type StringListType;
        private static readonly Type StringArrayType;
        private static readonly Type ObjectArrayType;
        private static readonly Type KeyValuePairType;

        /// <summary>
        /// A List of Types that we should continue without analyzing
        /// </summary>
        private static readonly List<Type> SafeTypes;

        private readonly IPropAndFieldInfoCache _propAndFieldInfoCache;
        private readonly IConfiguration _config;
        /// <summary>
        /// Char arrays always end the walk at that value in TryProcessSimpleType; this flag only
        /// decides whether they are also recorded as results.
        /// </summary>
        private readonly bool _shouldAddCharArrayResults;
        /// <summary>
        /// Used only when the caller asks ProcessModelObject to remove duplicates.
        /// </summary>
        private readonly DistinctBodyInputsComparer _duplicateItemComparer = new DistinctBodyInputsComparer();

        /// <summary>
        /// These limits are read on entry to each value, so a change made by OnConfigChanged during
        /// a walk applies from the next value onward.
        /// </summary>
        private int _maxDepth;
        private int _maxSourceCount;
        private int _maxErrorCount;

        public TypeReflection(IPropAndFieldInfoCache propAndFieldInfoCache, IConfiguration config, bool shouldAddCharArrayResults)
        {
            _propAndFieldInfoCache = propAndFieldInfoCache;
            _config = config;
            _maxDepth = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
            _maxSourceCount = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
            _maxErrorCount = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");
            _shouldAddCharArrayResults = shouldAddCharArrayResults;

            // The handler keeps this instance subscribed until Dispose removes it.
            _config.ConfigChanged += OnConfigChanged;
        }

        [NotNull]
        public List<BodyParsingInput> ProcessModelObject(object modelObject, bool assessEnabled, bool removeDuplicates = false)
        {
            List<BodyParsingInput> results = new List<BodyParsingInput>();
            while (modelObject != null)
            {
                var processingObject = modelObject;

                // When JTokenReflection handles the object, its results are used and no reflection
                // walk takes place.
                if (!JTokenReflection.ProcessJsonToken(modelObject, results, assessEnabled))
                {
                    // A one-element array is unwrapped so the walk starts from the element's own
                    // type: new object[] { order } is walked as order. A two-element array stays
                    // as is and is walked as object[].
                    if (modelObject is object[] obArray && obArray.Length == 1 && obArray[0] is { } obj)
                    {
                        processingObject = obj;
                    }

                    if (processingObject != null)
                    {
                        var processingData = new ProcessingData(results, assessEnabled);
                        ProcessModelObject(processingObject, processingObject.GetType(), processingData);
                    }
                }

                // Every result gets the same id, including results added by JTokenReflection. The
                // id is the full type name of the unwrapped object, "@", and whatever its
                // GetHashCode returns, for example "Shop.Order@12345".
                if (assessEnabled && processingObject != null && results.Count > 0)
                {
                    var topLevelType = processingObject.GetType();
                    string objectId = topLevelType.FullName + "@" + processingObject.GetHashCode();
                    foreach (var result in results)
                    {
                        result.OriginalObject = objectId;
                    }
                }

                break;
            }

            if (removeDuplicates == false || results.Count <= 0)
            {
                return results;
            }

            // Enumerable.Distinct keeps the first occurrence of each item and preserves the
            // original order.
            return results.Distinct(_duplicateItemComparer).ToList();
        }

        /// <summary>
        /// Checks to see if a given type should be analyzed for sources of untrusted data.
        /// Enums, primitives, pointers and the types in the list of "Safe Types" are not analyzed.
        /// </summary>
        public static bool ShouldTypeBeAnalyzed(Type type)
        {
            // String is not primitive, so it passes this check and reaches TryProcessSimpleType.
            if (type.IsEnum || type.IsPrimitive || type.IsPointer)
            {
                return false;
            }

            // The list lookup uses exact type equality, so a subclass of a listed type is not
            // matched.
            if (SafeTypes.Contains(type))
            {
                return false;
            }

            return true;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // If any one of the three keys changes, all three values are read again.
            if (e.ChangedContainsAny("agent.dotnet.model_binding.max_tree_depth", "agent.dotnet.model_binding.max_source_count", "agent.dotnet.model_binding.max_error_count"))
            {
                _maxDepth = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
                _maxSourceCount = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
                _maxErrorCount = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");
            }
        }

        /// <summary>
        /// Depth is incremented inside the try so that the finally decrements it on every exit,
        /// including the early returns. The root is at depth 1 and its fields are at depth 2.
        /// Rejected types return before the visited set is touched, so enums and primitives never
        /// enter it.
        /// </summary>
        private void ProcessModelObject(object modelObject, Type type, ProcessingData data)
        {
            try
            {
                data.Depth++;
                if (modelObject is null)
                {
                    return;
                }

                if (type is null)
                {
                    return;
                }
                
                if (!ShouldTypeBeAnalyzed(type))
                {
                    return;
                }
                
                // Circular Reference Checks
                if (data.ObjectsProcessed.Contains(modelObject))
                {
                    // Strings are exempt because two fields can hold the same string instance,
                    // which would otherwise count as one object and the second would
                    // be lost. Other repeated objects stop here, which also ends reference cycles.
                    if (type != StringType)
                    {
                        Logger.Warn($"{nameof(ProcessModelObject)} unable to continue, as the Object has already been processed (possible Circular Reference was detected)." +
                                    $"Object: {modelObject.GetType().Name}, Path: '{data.ObjectGraphPath}', Depth: {data.Depth}");
                        return;
                    }
                }

                data.ObjectsProcessed.Add(modelObject);

                // JToken values are handled by JTokenReflection, which appends to the same result
                // list, and nothing below runs for them.
                if (JTokenReflection.ProcessJsonToken(modelObject, data.Results, data.AssessEnabled))
                {
                    return;
                }
                
                // The limits are inclusive. With max_tree_depth 10, a value at depth 10 is
                // processed and one at depth 11 is logged and skipped. Only that branch stops, and
                // its siblings are checked and logged separately.
                if (data.Depth <= _maxDepth && data.Results.Count <= _maxSourceCount && data.Errors <= _maxErrorCount)
                {
                    // Integer division sets the threshold: a maximum of 10 triggers at 6, and a
                    // maximum of 1 triggers at 1. The flag lives in ProcessingData, so this trace
                    // appears at most once per top-level call.
                    var approachingLimit = data.Depth > _maxDepth / 2
                                           || data.Results.Count > _maxSourceCount / 2
                                           || data.Errors > _maxErrorCount / 2;
                    if (!data.ApproachingLimitWarningLogged && approachingLimit)
                    {
                        Logger.Trace(() => $"{nameof(ProcessModelObject)} processing will continue, but 50% of the Max limits have been reached, " +
                                           $"Results: {data.Results.Count} (Max: {_maxSourceCount}), Depth: {data.Depth} (Max: {_maxDepth}), Errors: {data.Errors} (Max: {_maxErrorCount})");
                        data.ApproachingLimitWarningLogged = true;
                    }
                    
                    // The short-circuit order matters. Strings and char[] are IEnumerable, so the
                    // collection handler would otherwise iterate them char by char.
                    if (TryProcessSimpleType(modelObject, type, data) || TryProcessCollectionType(modelObject, type, data))
                    {
                        return;
                    }

                    ProcessComplexType(modelObject, type, data);
                    return;
                }

                Logger.Warn($"{nameof(ProcessModelObject)} unable to continue, Results: {data.Results.Count} (Max: {_maxSourceCount}), " +
                            $"Depth: {data.Depth} (Max: {_maxDepth}, Errors: {data.Errors} (Max: {_maxErrorCount})");
            }
            catch (Exception ex)
            {
                // Exceptions are absorbed here, so the parent's loop goes on with the next
                // sibling. Each one increments Errors, which counts toward the max_error_count
                // limit.
                Logger.Trace(ex, $"Error while processing in {nameof(ProcessModelObject)}");
                data.Errors++;
                Logger.Trace(() => $"{nameof(ProcessModelObject)} Error: {ex.Message}, whilst processing" +
                                   $" {modelObject?.GetType().Name ?? "<null>"} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            }
            finally
            {
                data.Depth--;
            }
        }

        /// <returns>true if processing should halt</returns>
        private bool TryProcessSimpleType(object modelObject, Type type, ProcessingData data)
        {
            if (type == StringType) // Exists since char[] matched IEnumerable
            {
                var name = data.Name;
                var value = (string)modelObject;
                var processingData = data;
                AddStringResult(name, value, processingData);

                return true;
            }

            if (type == CharArrayType) // Exists since char[] matched IEnumerable
            {
                if (_shouldAddCharArrayResults && modelObject is char[] val)
                {
                    AddCharArrayResult(val, data);
                }

                return true;
            }

            if (type == KeyValuePairType)
            {
                // Only the exact KeyValuePair<string, string> type is handled here. The key is
                // recorded under the current name and the value under the key: with Name "headers"
                // and pair ("id", "42"), the results are ("headers", "id") and ("id", "42"). Other
                // pair types are generic but not ICollection, so TryProcessCollectionType only
                // traces them.
                var obj = (KeyValuePair<string, string>)modelObject;

                AddStringResult(data.Name, obj.Key, data);
                AddStringResult(obj.Key, obj.Value, data);

                return true;
            }

            return false;
        }

        /// <returns>true if processing should halt</returns>
        private bool TryProcessCollectionType(object modelObject, Type type, ProcessingData data)
        {
            // Only the exact types List<string> and string[] come here. Their elements are
            // recorded under the current name without passing through the depth counter or the
            // visited set.
            if (type == StringListType || type == StringArrayType)
            {
                ProcessStringEnumerable(modelObject, data);
                return true;
            }

            if (type == ObjectArrayType)
            {
                ProcessObjectArray(modelObject, data);
                return true;
            }

            // Reference-type arrays such as Customer[] pass the object[] test in
            // ProcessObjectArray through array covariance. Value-type arrays such as int[] fail
            // that test and are only traced.
            if (type.IsArray)
            {
                // Each element is dispatched using the declared element type, so an element of a
                // derived class is read through the base type's fields.
                ProcessObjectArray(modelObject, data, type.GetElementType());
                return true;
            }

            // The first generic type in the base chain decides the outcome. For class Orders :
            // List<Order>, genericType is List<Order>, so items are walked as Order. A generic
            // type that is not an ICollection, such as a user wrapper class, is only traced and
            // its fields are not visited.
            if (HasGenericsInAnyParent(type, out var genericType))
            {
                if (modelObject is ICollection collection)
                {
                    ProcessGenericCollectionType(collection, genericType, data);
                }
                else
                {
                    Logger.Trace(() => $"{nameof(TryProcessCollectionType)} unable to process Generic Type {modelObject.GetType().Name} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
                }

                return true;
            }

            // Non-generic enumerables such as ArrayList reach this branch, and each element is
            // dispatched using its runtime type.
            if (typeof(IEnumerable).IsAssignableFrom(type) && modelObject is IEnumerable enumerable)
            {
                foreach (var obj in enumerable)
                {
                    ProcessModelObject(obj, obj.GetType(), data);
                }

                return true;
            }

            return false;
        }

        private void ProcessComplexType(object modelObject, Type type, ProcessingData data)
        {
            // The parent's name and path are captured before the fields are visited. The finally
            // restores them so that the caller's later siblings see the parent's values.
            var originalName = data.Name; // for instance "tsting_prop_10"
            var currentObjectGraph = data.ObjectGraphPath; // for instance "TestData.TestPropLists"
            try
            {
                ProcessComplexTypeImpl();
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, $"Error while processing in {nameof(ProcessComplexType)}");
                data.Errors++;
                Logger.Trace(() => $"{nameof(ProcessComplexType)} Error: {ex.Message}, whilst processing" +
                                   $" {modelObject?.GetType().Name ?? "<null>"} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            }
            finally
            {
                data.Name = originalName;
                data.ObjectGraphPath = currentObjectGraph;
            }

            void ProcessComplexTypeImpl()
            {
                // A null from the cache means the type contributes nothing.
                if (_propAndFieldInfoCache.GetPropAndFieldInfoForType(type) is not { } p)
                {
                    return;
                }

                var props = p.AllProperties;
                var fields = p.AllFields;
                if (props is null || fields is null)
                {
                    return;
                }

                // Only fields are read. Properties are used only to map compiler-generated backing
                // fields back to property names and to check getter visibility.
                foreach (var field in fields)
                {
                    try
                    {
                        // Null field values are skipped before recursion, so they add no depth and
                        // no error.
                        if (field.GetValue(modelObject) is not {} value)
                        {
                            continue;
                        }

                        // remove <>k__BackingField formatting
                        var name = field.Name;
                        // Plain fields keep this value true whatever their own accessibility, so
                        // private fields are walked. Only auto-properties whose getter is not
                        // public are skipped. A backing field with no matching property also keeps
                        // true, and it is reported under its raw field name.
                        var hasPublicGetter = true;
                        if (name.StartsWith("<") && name.EndsWith(">k__BackingField"))
                        {
                            // For "<Email>k__BackingField", which is 22 characters long, the
                            // substring starts at 1 and is 22 - 1 - 16 = 5 characters long, giving
                            // "Email".
                            var propName = name.Substring(1, name.Length - "<".Length - ">k__BackingField".Length);

                            foreach (var prop in props)
                            {
                                if (prop.Name == propName)
                                {
                                    if (!prop.IsPublicGetter)
                                    {
                                        hasPublicGetter = false;
                                    }

                                    name = prop.Name;
                                    break;
                                }
                            }
                        }

                        if (hasPublicGetter)
                        {
                            // The path is built from the parent's saved path and not from
                            // data.ObjectGraphPath, which an earlier sibling may have changed, so
                            // siblings get parallel paths.
                            data.ObjectGraphPath = GetNewObjectGraphPath(currentObjectGraph, type.Name, name);
                            data.Name = name;

                            // The declared field type drives the dispatch, except that a field
                            // declared as object or as an interface uses the runtime type.
                            ProcessModelObject(value, field.FieldType == ObjectType || field.FieldType.IsInterface ? value.GetType() : field.FieldType, data);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The per-field catch lets the remaining fields run after one getter
                        // fails. Each failure still counts toward the error limit.
                        Logger.Trace(ex, $"Error while processing in {nameof(ProcessComplexTypeImpl)}");
                        data.Errors++;
                        Logger.Trace(() => $"{nameof(ProcessComplexTypeImpl)} Error: {ex.Message}, whilst processing Field '{field.Name}' in" +
                                           $" {modelObject?.GetType().Name ?? "<null>"} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
                    }
                }
            }
        }

        /// <summary>
        /// The strings are added under the current name. Null and empty elements are dropped by
        /// AddStringResult.
        /// </summary>
        private static void ProcessStringEnumerable(object modelObject, ProcessingData data)
        {
            if (modelObject is IEnumerable<string> stringList)
            {
                foreach (var value in stringList)
                {
                        AddStringResult(data.Name, value, data);
                }
            }
            else
            {
                Logger.Trace(() => $"{nameof(ProcessStringEnumerable)} unable to process {modelObject.GetType().Name}, {data.Name}, {data.ObjectGraphPath}");
            }
        }
        
        /// <summary>
        /// A null elementType means each element is dispatched by its runtime type. Null elements
        /// are skipped.
        /// </summary>
        private void ProcessObjectArray(object modelObject, ProcessingData data, Type elementType = null)
        {
            if (modelObject is object[] objArray)
            {
                for (int i = 0; i < objArray.Length; ++i)
                {
                    if (objArray[i] is { } obj)
                    {
                        ProcessModelObject(obj, elementType ?? obj.GetType(), data);
                    }
                }
            }
            else
            {
                Logger.Trace(() => $"ProcessObjectEnumerable unable to process {modelObject.GetType().Name}, {data.Name}, {data.ObjectGraphPath}");
            }
        }

        /// <summary>
        /// A single-argument collection has its items dispatched using the type argument, or the
        /// runtime type when the argument is object. A HashSet&lt;string&gt; therefore yields one
        /// string result per item.
        /// </summary>
        private void ProcessGenericCollectionType(ICollection collection, Type type, ProcessingData data)
        {
            if (type.GetGenericArguments() is { } generics)
            {
                if (generics.Length == 1)
                {
                    var itemType = generics[0];
                    foreach (var obj in collection)
                    {
                        if (obj is not null)
                        {
                            ProcessModelObject(obj, itemType == ObjectType ? obj.GetType() : itemType, data);
                        }
                    }
                }
                else if (generics.Length == 2 && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) ||
                                       type.GetGenericTypeDefinition() == typeof(ReadOnlyDictionary<,>)))
                {
                    // Keys and values whose type ShouldTypeBeAnalyzed rejects are skipped up
                    // front. A Dictionary<int, string> walks only its values, each recorded under
                    // the current name rather than under its key.
                    var key = generics[0];
                    bool isKeyObject = key == ObjectType;
                    bool keyTypeHasChildren = isKeyObject || ShouldTypeBeAnalyzed(key);

                    var value = generics[1];
                    bool isValueObject = value == ObjectType;
                    bool valueTypeHasChildren = isValueObject || ShouldTypeBeAnalyzed(value);

                    // Both accepted dictionary types implement the non-generic IDictionary, whose
                    // enumerator yields DictionaryEntry items.
                    foreach (DictionaryEntry obj in (IDictionary)collection)
                    {
                        if (keyTypeHasChildren && obj.Key is not null)
                        {
                            ProcessModelObject(obj.Key, isKeyObject ? obj.Key.GetType() : key, data);
                        }
                        
                        if (valueTypeHasChildren && obj.Value is not null)
                        {
                            ProcessModelObject(obj.Value, isValueObject ? obj.Value.GetType() : value, data);
                        }
                    }
                }
                else
                {
                    Logger.Trace(() => $"{nameof(ProcessGenericCollectionType)} unable to process {collection.GetType().Name} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
                }
            }
        }

        /// <summary>
        /// The path comes from data, not from a parameter. An empty name falls back to "input",
        /// which is the case for a top-level string, since Name starts as string.Empty.
        /// </summary>
        private static void AddStringResult(string name, string modelObject, ProcessingData data)
        {
            if (!string.IsNullOrEmpty(modelObject))
            {
                var bpi = new BodyParsingInput(BodyParsingInputType.String, name, data.ObjectGraphPath)
                {
                    Value = modelObject
                };
                if (string.IsNullOrEmpty(bpi.Name))
                {
                    bpi.Name = "input";
                }

                data.Results.Add(bpi);
            }
        }

        /// <summary>
        /// Unlike strings, char arrays get no fallback name, so a top-level array keeps an empty
        /// Name.
        /// </summary>
        private static void AddCharArrayResult(char[] modelObject, ProcessingData data)
        {
            if (modelObject is not null && modelObject.Length > 0)
            {
                var bpi = new BodyParsingInput(BodyParsingInputType.CharArray, data.Name, data.ObjectGraphPath)
                {
                    CharArray = modelObject
                };
                data.Results.Add(bpi);
            }
        }
        
        /// <summary>
        /// Only the first level includes the type name. Root Order with field Customer gives
        /// "Order/Customer", and Customer's field Name under it gives "Order/Customer/Name".
        /// </summary>
        private static string GetNewObjectGraphPath(string objectGraphPath, string typeName, string itemName)
        {
            if (string.IsNullOrEmpty(objectGraphPath))
            {
                return typeName + "/" + itemName;
            }
            else
            {
                return objectGraphPath + "/" + itemName;
            }
        }

        /// <summary>
        /// The type itself is checked before its base types, and the first generic type found is
        /// returned.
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
        /// After this call the instance still works, but its limits no longer follow configuration
        /// changes.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }

        /// <summary>
        /// These fields are set before any static or instance member runs. Object is in SafeTypes,
        /// so a bare new object() is skipped, while fields declared as object are dispatched by
        /// their runtime type instead.
        /// </summary>
        static TypeReflection()
        {
            StringType           = typeof(string);
            CharArrayType        = typeof(char[]);
            StringListType       = typeof(List<string>);
            StringArrayType      = typeof(string[]);
            ObjectArrayType      = typeof(object[]);
            ObjectType           = typeof(object);
            KeyValuePairType     = typeof(KeyValuePair<string, string>);
            SafeTypes            = new List<Type>
            {
                typeof(DateTime), typeof(DateTimeOffset), typeof(Guid), typeof(Version), typeof(TimeSpan), typeof(decimal),
                typeof(object), typeof(Type)
            };
        }
    }
}
