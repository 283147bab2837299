/*
 * Walks a bound model object by reflection and collects its string values, and optionally its char
 * arrays, as BodyParsingInput entries. The public ProcessModelObject unwraps JSON tokens and
 * single-element arrays, then passes a fresh ProcessingData to the private recursive
 * ProcessModelObject, which sends each value to simple, collection or complex handling. Complex
 * objects are walked field by field through the injected property and field cache. Before each
 * recursive call, the member name and a slash-separated object graph path are written into the
 * shared ProcessingData. That shared state also carries depth, error count, a reference-identity
 * set of visited objects and the single result list, so every limit applies to the whole walk. The
 * depth, result and error limits come from configuration and are refreshed on change until Dispose
 * unsubscribes.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.BodyParsing.Interfaces;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LanlaTra.Sensors.BodyParsing
{
    public class TypeReflection : IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("TypeReflection");
        /// <summary>
        /// Cached Type handles, set once in the static constructor, so the dispatch methods can
        /// compare types with == instead of calling typeof on every visit.
        /// </summary>
        private static readonly Type ObjectType;
        private static readonly Type StringType;
        private static readonly Type CharArrayType;
        private static readonly Type StringListType;
        private static readonly Type StringArrayType;
        private static readonly Type ObjectArrayType;
        private static readonly Type KeyValuePairType;
        /// <summary>
        /// Exact types that are never walked; matching is by Type equality, so a subclass of a
        /// listed type is not matched.
        /// </summary>
        private static readonly List<Type> SafeTypes;
        private readonly IPropAndFieldInfoCache _propAndFieldInfoCache;
        private readonly IConfiguration _config;
        /// <summary>
        /// Used only when the caller asks for duplicates to be removed; what counts as a duplicate
        /// is decided by this comparer.
        /// </summary>
        private readonly DistinctBodyInputsComparer _duplicateItemComparer = new DistinctBodyInputsComparer();
        /// <summary>
        /// Char arrays are always consumed by TryProcessSimpleType, but they are only recorded as
        /// results when this flag is set.
        /// </summary>
        private readonly bool _shouldAddCharArrayResults;
        /// <summary>
        /// These three limits are not readonly because OnConfigChanged overwrites them while the
        /// instance is alive.
        /// </summary>
        private int _maxDepth;
        private int _maxSourceCount;
        private int _maxErrorCount;

        /// <summary>
        /// Reads all three limits eagerly and subscribes to ConfigChanged; the event keeps a
        /// reference to this instance until Dispose removes the handler.
        /// </summary>
        public TypeReflection(IPropAndFieldInfoCache propAndFieldInfoCache, IConfiguration config, bool shouldAddCharArrayResults)
        {
            _propAndFieldInfoCache = propAndFieldInfoCache;
            _config = config;
            _maxSourceCount = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
            _maxDepth = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
            _maxErrorCount = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");
            _shouldAddCharArrayResults = shouldAddCharArrayResults;
            _config.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Returns a new list for every call, so results from separate calls are never mixed; a
        /// null model gives an empty list.
        /// </summary>
        public List<BodyParsingInput> ProcessModelObject(object modelObject, bool assessEnabled, bool removeDuplicates = false)
        {
            var results = new List<BodyParsingInput>();

            if (modelObject == null)
            {
                return results;
            }

            object modelObjectToProcess = null;
            // When the helper reports it handled the object as a JSON token, its results are
            // already in the list and the reflection walk is skipped.
            if (JTokenReflection.ProcessJsonToken(modelObject, results, assessEnabled))
            {
                modelObjectToProcess = modelObject;
            }
            else
            {
                // An empty array, or one with two or more elements, goes to the else branch and is
                // walked as an array. A one-element array whose element is null leaves nothing to
                // process, so the list stays empty.
                if (modelObject is object[] objs && objs.Length == 1)
                { //a single element array is processed by its element
                    var firstElement = objs[0];
                    if (firstElement != null)
                    {
                        modelObjectToProcess = firstElement;
                    }
                }
                else
                {
                    modelObjectToProcess = modelObject;
                }

                if (modelObjectToProcess != null)
                {
                    // One ProcessingData per public call, so the visited set, depth and error
                    // count start from zero and are shared by the whole recursive walk.
                    var data = new ProcessingData(results, assessEnabled);
                    ProcessModelObject(modelObjectToProcess, modelObjectToProcess.GetType(), data);
                }
            }

            if (assessEnabled && modelObjectToProcess != null && results.Count > 0)
            {
                // Every result is tagged with the same id, made from the processed object's full
                // type name, "@" and its GetHashCode, for example "Shop.Order@12345", so results
                // from one call can be grouped later.
                var uniqueId = modelObjectToProcess.GetType().FullName + "@" + modelObjectToProcess.GetHashCode();
                foreach (var result in results)
                {
                    result.OriginalObject = uniqueId;
                }
            }

            if (removeDuplicates && results.Count > 0)
            {
                // Distinct keeps the first occurrence of each item and preserves the original
                // order.
                return results.Distinct(_duplicateItemComparer).ToList();
            }

            return results;
        }

        /// <summary>
        /// Enums, primitives, pointers and the listed safe types hold nothing worth collecting, so
        /// they are cut off before any visit bookkeeping. String is not primitive and not in
        /// SafeTypes, so it passes here and is handled as a simple type.
        /// </summary>
        public static bool ShouldTypeBeAnalyzed(Type type)
        {
            if (type.IsEnum || type.IsPrimitive || type.IsPointer || SafeTypes.Contains(type))
            {
                return false;
            }

            return true;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // All three limits are re-read when any one of them changes, so they stay consistent
            // with the current configuration.
            if (e.ChangedContainsAny("agent.dotnet.model_binding.max_tree_depth", "agent.dotnet.model_binding.max_source_count", "agent.dotnet.model_binding.max_error_count"))
            {
                _maxDepth = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
                _maxErrorCount = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");
                _maxSourceCount = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
            }
        }

        /// <summary>
        /// Central recursive step shared by every handler. Depth rises on entry and the finally
        /// block lowers it on every exit, including early returns and exceptions. With this scheme
        /// the top-level object runs at depth 1.
        /// </summary>
        private void ProcessModelObject(object modelObject, Type type, ProcessingData data)
        {
            try
            {
                data.Depth++;
                if (modelObject == null || type == null || !ShouldTypeBeAnalyzed(type))
                {
                    return;
                }

                // Strings are let through when already seen, because one string instance can stand
                // in several fields and repeated values must still be collected. Any other object
                // seen again is treated as a cycle and not walked a second time.
                if (data.ObjectsProcessed.Contains(modelObject))
                {
                    if (type != StringType)
                    {
                        Logger.Warn("ProcessModelObject unable to continue, as the Object has already been processed (possible Circular Reference was detected)." + $"Object: {modelObject.GetType().Name}, Path: '{data.ObjectGraphPath}', Depth: {data.Depth}");
                        return;
                    }
                }

                // The object is marked as visited before the limit check, so an object cut off by
                // a limit is also treated as already seen if it appears again.
                data.ObjectsProcessed.Add(modelObject);

                if (JTokenReflection.ProcessJsonToken(modelObject, data.Results, data.AssessEnabled))
                {
                    return;
                }

                // Limits are checked with strict greater-than across the whole walk. With a max
                // source count of 10, recursion stops once 11 results exist. Results already
                // gathered are kept.
                if (data.Depth > _maxDepth || data.Results.Count > _maxSourceCount || data.Errors > _maxErrorCount)
                {
                    Logger.Warn($"ProcessModelObject unable to continue, Results: {data.Results.Count} (Max: {_maxSourceCount}), " +
                        $"Depth: {data.Depth} (Max: {_maxDepth}, Errors: {data.Errors} (Max: {_maxErrorCount})");
                    return;
                }

                // Integer division halves each limit. With a max depth of 11 the threshold is 5,
                // so the trace is written at depth 6, and only once per walk.
                var trimWarning = data.Depth > _maxDepth / 2 || data.Results.Count > _maxSourceCount / 2 || data.Errors > _maxErrorCount / 2;
                if (!data.ApproachingLimitWarningLogged && trimWarning)
                {
                    Logger.Trace(() =>
                        $"ProcessModelObject processing will continue, but 50% of the Max limits have been reached, " +
                        $"Results: {data.Results.Count} (Max: {_maxSourceCount}), Depth: {data.Depth} (Max: {_maxDepth}), Errors: {data.Errors} (Max: {_maxErrorCount})");
                    data.ApproachingLimitWarningLogged = true;
                }

                // Order matters: string and char[] must be caught here before
                // TryProcessCollectionType, because both are also IEnumerable.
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
                // A failure costs one error against the shared budget, and the walk goes on with
                // the caller's next sibling. Once the error limit is passed, later visits stop at
                // the limit check.
                data.Errors++;
                Logger.Trace(ex, "Error while processing in ProcessModelObject");
                Logger.Trace(() =>
                    $"ProcessModelObject Error: {ex.Message}, whilst processing " +
                    $"{modelObject?.GetType()?.Name ?? "<null>"} ({type.Name}), " +
                    $"{data.Name}, {data.ObjectGraphPath}");
            }
            finally
            {
                data.Depth--;
            }
        }

        private bool TryProcessSimpleType(object modelObject, Type type, ProcessingData data)
        {
            if (type == StringType)
            {
                // For a top-level string, data.Name is still empty, so AddStringResult records it
                // under the name "input".
                AddStringResult(data.Name, (string)modelObject, data);
                return true;
            }

            if (type == CharArrayType)
            {
                if (_shouldAddCharArrayResults == true)
                {
                    AddCharArrayResult((char[])modelObject, data);
                }
                return true;
            }

            if (type == KeyValuePairType)
            {
                // The key is recorded under the current member name, and the value is recorded
                // under the key as its name. For example, the pair ("city", "Oslo") inside field
                // Address gives Address=city and city=Oslo.
                var valuePair = (KeyValuePair<string, string>)modelObject;
                AddStringResult(data.Name, valuePair.Key, data);
                AddStringResult(valuePair.Key, valuePair.Value, data);
                return true;
            }

            return false;
        }

        private bool TryProcessCollectionType(object modelObject, Type type, ProcessingData data)
        {
            // These exact types are treated as flat string lists whose items all share the current
            // member name; a subclass of List<string> falls through to the generic-collection
            // branch.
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

            if (type.IsArray)
            {
                // Items are visited as the declared element type rather than their runtime type,
                // so fields that exist only on a derived item type are not walked.
                ProcessObjectArray(modelObject, data, type.GetElementType());
                return true;
            }

            // The first generic type found on the base chain decides handling. A generic type that
            // is not an ICollection is only logged, but it still returns true, so it is never
            // walked as a complex type.
            if (HasGenericsInAnyParent(type, out Type genericParent))
            {
                var collection = modelObject as ICollection;
                if (collection != null)
                {
                    ProcessGenericCollectionType(collection, genericParent, data);
                }
                else
                {
                    Logger.Trace(() => $"TryProcessCollectionType unable to process Generic Type {modelObject.GetType().Name} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
                }

                return true;
            }

            // Non-generic enumerables are walked item by item with each item's runtime type, so an
            // ArrayList of mixed objects is handled element by element.
            if (typeof(IEnumerable).IsAssignableFrom(type))
            {
                if (modelObject is IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        if (item != null)
                        {
                            ProcessModelObject(item, item.GetType(), data);
                        }
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Saves the current name and path and restores them in finally, so after a complex
        /// object's fields are walked, its siblings see the parent's name and path again even if a
        /// field failed.
        /// </summary>
        private void ProcessComplexType(object modelObject, Type type, ProcessingData data)
        {
            var currentName = data.Name;
            var currentObjectGraph = data.ObjectGraphPath;
            try
            {
                ProcessComplexTypeImpl(modelObject, type, data, currentObjectGraph);
            }
            catch (Exception ex)
            {
                data.Errors++;
                Logger.Trace(ex, "Error while processing in ProcessComplexType");
                Logger.Trace(() =>
                    $"ProcessComplexType Error: {ex.Message}, whilst processing " +
                    $"{modelObject?.GetType()?.Name ?? "<null>"} ({type.Name}), " +
                    $"{data.Name}, {data.ObjectGraphPath}");
            }
            finally
            {
                data.Name = currentName;
                data.ObjectGraphPath = currentObjectGraph;
            }
        }

        private static void ProcessStringEnumerable(object modelObject, ProcessingData data)
        {
            // Null items are passed on and dropped by AddStringResult's empty check; every item
            // shares the same name and path.
            if (modelObject is IEnumerable<string> stringCollection)
            {
                foreach (var item in stringCollection)
                {
                    AddStringResult(data.Name, item, data);
                }
            }
            else
            {
                Logger.Trace(() => $"ProcessStringEnumerable unable to process {modelObject.GetType().Name}, {data.Name}, {data.ObjectGraphPath}");
            }
        }

        private void ProcessObjectArray(object modelObject, ProcessingData data, Type elementType = null)
        {
            // Only reference-type arrays match object[] through array covariance; an array of a
            // value type such as int[] is only logged.
            if (modelObject is object[] array)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    var item = array[i];
                    if (item != null)
                    {
                        ProcessModelObject(item, elementType ?? item.GetType(), data);
                    }
                }
            }
            else
            {
                Logger.Trace(() => $"ProcessObjectEnumerable unable to process {modelObject.GetType().Name}, {data.Name}, {data.ObjectGraphPath}");
            }
        }

        private void ProcessGenericCollectionType(ICollection collection, Type type, ProcessingData data)
        {
            // A single type argument is treated as an element type, as in List<T> or HashSet<T>.
            // When it is object, each item's runtime type is used, since object itself is in
            // SafeTypes and would otherwise be skipped.
            var types = type.GetGenericArguments();
            if (types.Length == 1)
            {
                var modelType = types[0];
                foreach (var item in collection)
                {
                    if (item != null)
                    {
                        var modelObjectType = modelType == ObjectType ? item.GetType() : modelType;
                        ProcessModelObject(item, modelObjectType, data);
                    }
                }
            }
            else if (types.Length == 2 && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>)) || type.GetGenericTypeDefinition() == typeof(ReadOnlyDictionary<,>))
            {
                // Whether to visit keys and values is decided once per dictionary from its type
                // arguments. For example, Dictionary<string, int> records its string keys and
                // skips its int values. Keys and values are recorded under the current member
                // name, not under the key.
                var keyModelType = types[0];
                var keyModelTypeObject = keyModelType == ObjectType;
                var keyModelTypeShouldBeAnalyzed = keyModelTypeObject || ShouldTypeBeAnalyzed(keyModelType);

                var valueModelType = types[1];
                var valueModelTypeObject = valueModelType == ObjectType;
                var valueModelTypeShouldBeAnalyzed = valueModelTypeObject || ShouldTypeBeAnalyzed(valueModelType);

                // The cast assumes the collection is a non-generic IDictionary, which lets entries
                // be read as DictionaryEntry without knowing the type arguments.
                var dictionaryCollection = (IDictionary)collection;
                foreach (DictionaryEntry entry in dictionaryCollection)
                {
                    if (keyModelTypeShouldBeAnalyzed && entry.Key != null)
                    {
                        var modelObjectType = keyModelTypeObject ? entry.Key.GetType() : keyModelType;
                        ProcessModelObject(entry.Key, modelObjectType, data);
                    }

                    if (valueModelTypeShouldBeAnalyzed && entry.Value != null)
                    {
                        var modelObjectType = valueModelTypeObject ? entry.Value.GetType() : valueModelType;
                        ProcessModelObject(entry.Value, modelObjectType, data);
                    }
                }

            }
            else
            {
                Logger.Trace(() => $"ProcessGenericCollectionType unable to process {collection.GetType().Name} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            }
        }

        /// <summary>
        /// Null and empty strings are never recorded. An empty name falls back to "input" so every
        /// result has a name.
        /// </summary>
        private static void AddStringResult(string name, string modelObject, ProcessingData data)
        {
            if (string.IsNullOrEmpty(modelObject))
            {
                return;
            }

            // The path is whatever the enclosing complex-type walk last wrote into data, so the
            // result shows where in the object graph the value was found.
            var inputItem = new BodyParsingInput(BodyParsingInputType.String, name, data.ObjectGraphPath)
            {
                Value = modelObject
            };

            if (string.IsNullOrEmpty(inputItem.Name))
            {
                inputItem.Name = "input";
            }

            data.Results.Add(inputItem);
        }

        private static void AddCharArrayResult(char[] modelObject, ProcessingData data)
        {
            // Null or zero-length arrays add nothing.
            if (modelObject == null || modelObject.Length <= 0)
            {
                return;
            }

            var inputItem = new BodyParsingInput(BodyParsingInputType.CharArray, data.Name, data.ObjectGraphPath)
            {
                CharArray = modelObject
            };

            data.Results.Add(inputItem);
        }

        /// <summary>
        /// Only fields are read; properties are consulted only to map compiler-generated backing
        /// fields back to their property names and to hide properties without a public getter. If
        /// the cache returns nothing, or either list is null, the object contributes no results.
        /// </summary>
        private void ProcessComplexTypeImpl(object modelObject, Type type, ProcessingData data, string currentObjectGraph)
        {
            var typeInfo = _propAndFieldInfoCache.GetPropAndFieldInfoForType(type);
            if (typeInfo == null)
            {
                return;
            }

            var properties = typeInfo.AllProperties;
            var fields = typeInfo.AllFields;
            if (properties == null || fields == null)
            {
                return;
            }

            foreach (var field in fields)
            {
                try
                {
                    // A null field value is skipped before any name or path change, so it never
                    // counts toward depth.
                    var fieldValue = field.GetValue(modelObject);
                    if (fieldValue == null)
                    {
                        continue;
                    }

                    var isVisible = true;
                    var fieldName = field.Name;
                    // An auto-property backing field is named like "<Title>k__BackingField". The
                    // length is 22 - 1 - 16 = 5, so Substring(1, 5) gives "Title". Fields that
                    // match no property keep their raw name.
                    if (fieldName.StartsWith("<") && fieldName.EndsWith(">k__BackingField"))
                    {
                        var length = fieldName.Length - "<".Length - ">k__BackingField".Length;
                        var propName = fieldName.Substring(1, length);
                        foreach (var prop in properties)
                        {
                            if (prop.Name == propName)
                            {
                                // A property whose getter is not public is treated as hidden, so
                                // its backing field is not walked.
                                if (prop.IsPublicGetter == false)
                                {
                                    isVisible = false;
                                }

                                fieldName = prop.Name;
                                break;
                            }
                        }
                    }

                    if (isVisible == false)
                    {
                        continue;
                    }

                    data.Name = fieldName;
                    data.ObjectGraphPath = GetNewObjectGraphPath(currentObjectGraph, type.Name, fieldName);
                    // Fields declared as object or as an interface are walked by the value's
                    // runtime type, because those declared types would be skipped or expose no
                    // fields of their own.
                    var fieldModelType = field.FieldType == ObjectType || field.FieldType.IsInterface ? fieldValue.GetType() : field.FieldType;
                    ProcessModelObject(fieldValue, fieldModelType, data);
                }
                catch (Exception ex)
                {
                    // A failure on one field is counted and logged, and the loop goes on with the
                    // next field.
                    data.Errors++;
                    Logger.Trace(ex, "Error while processing in ProcessComplexTypeImpl");
                    Logger.Trace(() =>
                        $"ProcessComplexTypeImpl Error: {ex.Message}, whilst processing Field '{field.Name}' in " +
                        $"{modelObject?.GetType()?.Name ?? "<null>"} ({type.Name}), " +
                        $"{data.Name}, {data.ObjectGraphPath}");
                }
            }
        }

        /// <summary>
        /// The type name appears only at the root. An empty path with type Order and item Title
        /// gives "Order/Title", and a later item Name below it gives "Order/Title/Name".
        /// </summary>
        private static string GetNewObjectGraphPath(string objectGraphPath, string typeName, string itemName)
        {
            if (string.IsNullOrEmpty(objectGraphPath))
            {
                return typeName + "/" + itemName;
            }

            return objectGraphPath + "/" + itemName;
        }

        private static bool HasGenericsInAnyParent(Type type, out Type genericParent)
        {
            // Returns the type itself when it is generic, otherwise the nearest generic base
            // class. Interfaces are not searched, so a non-generic class that only implements
            // IList<T> returns false.
            while (type != null)
            {
                if (type.IsGenericType == true)
                {
                    genericParent = type;
                    return true;
                }

                type = type.BaseType; // this goes up until we get to an object that has generics
            }

            genericParent = null;
            return false;
        }

        /// <summary>
        /// Only detaches the config handler; the cache and configuration are not owned here and are
        /// left alone.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }

        /// <summary>
        /// Mutable state for one walk. Name and ObjectGraphPath are overwritten before each field
        /// visit and restored by ProcessComplexType, while Results is the caller's own list.
        /// </summary>
        private class ProcessingData
        {
            public ProcessingData(List<BodyParsingInput> results, bool assessEnabled)
            {
                Name = string.Empty;
                Results = results;
                // Visits are tracked by reference identity, so two distinct objects that compare
                // equal are still both walked, and only the same instance seen again counts as a
                // cycle.
                ObjectsProcessed = new HashSet<object>(new ObjectReferenceComparer());
                ObjectGraphPath = string.Empty;
                Depth = 0;
                ApproachingLimitWarningLogged = false;
                Errors = 0;
                AssessEnabled = assessEnabled;
            }

            public string Name { get; set; }
            public string ObjectGraphPath { get; set; }
            public int Depth { get; set; }
            public int Errors { get; set; }
            public List<BodyParsingInput> Results { get; }
            public HashSet<object> ObjectsProcessed { get; }
            public bool AssessEnabled { get; }
            public bool ApproachingLimitWarningLogged { get; set; }
        }

        private sealed class ObjectReferenceComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y) => ReferenceEquals(x, y);

            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which keeps hashing
            /// consistent with the ReferenceEquals check above.
            /// </summary>
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        static TypeReflection()
        {
            ObjectType = typeof(object);
            StringType = typeof(string);
            CharArrayType = typeof(char[]);
            StringListType = typeof(List<string>);
            StringArrayType = typeof(string[]);
            ObjectArrayType = typeof(object[]);
            KeyValuePairType = typeof(KeyValuePair<string, string>);
            // object is listed, so a value reaching the walk typed only as object is skipped; that
            // is why callers substitute the runtime type first.
            SafeTypes = new List<Type>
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
        }
    }
}
