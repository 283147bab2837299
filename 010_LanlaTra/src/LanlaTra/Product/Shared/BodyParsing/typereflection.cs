/*
 * Walks a bound model object by reflection and collects the non-empty strings (and, when enabled,
 * char arrays) it reaches as BodyParsingInput results, each tagged with a name and a
 * slash-separated object graph path. The public ProcessModelObject creates one ProcessingData per
 * call. That object carries the current name, path, depth, error count, result list and a
 * by-reference set of visited objects through the private recursive ProcessModelObject. Each value
 * is sent in turn to simple-type handling, to the collection handlers, or to ProcessComplexType,
 * which reads fields and recurses on their values. Depth, result and error limits come from
 * configuration and are refreshed on change until Dispose unsubscribes.
 */
using System;
using Telrario;
using DalteNo.Configurations;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Product.Shared.BodyParsing
{
    /// <summary>
    /// Holds no per-walk state itself; everything that changes during a walk lives in
    /// ProcessingData, while the instance keeps only the cache, the limits and the char array flag.
    /// </summary>
    public class TypeReflection : IDisposable
    {
        /// <summary>
        /// Per-call walk state shared by every recursive step of one public ProcessModelObject
        /// call. Name and ObjectGraphPath are overwritten while descending and restored by
        /// ProcessComplexType. Depth is incremented and decremented around each step.
        /// </summary>
        private class ProcessingData
        {
            public string Name { get; set; }
            public string ObjectGraphPath { get; set; }
            public int Depth { get; set; }
            public int Errors { get; set; }
            /// <summary>
            /// The caller's list, passed in by reference; results are appended here directly, so
            /// its Count is also what the source limit is checked against.
            /// </summary>
            public List<BodyParsingInput> Results { get; }
            /// <summary>
            /// Uses reference identity, so two distinct objects that are Equals to each other are
            /// both walked. Boxed value types get a new box each time, so they never match an
            /// earlier entry.
            /// </summary>
            public HashSet<object> ObjectsProcessed { get; }
            public bool AssessEnabled { get; }
            /// <summary>
            /// Set once the 50% trace has been written, so it appears at most once per top-level
            /// call.
            /// </summary>
            public bool ApproachingLimitWarningLogged { get; set; }

            public ProcessingData(List<BodyParsingInput> results, bool assessEnabled)
            {
                Name = string.Empty;
                Errors = 0;
                Depth = 0;
                ApproachingLimitWarningLogged = false;
                ObjectGraphPath = string.Empty;

                AssessEnabled = assessEnabled;
                Results = results;
                ObjectsProcessed = new HashSet<object>(new ObjectReferenceComparer());
            }
        }

        /// <summary>
        /// Compares by identity and hashes with RuntimeHelpers.GetHashCode, ignoring any Equals or
        /// GetHashCode override on the model types.
        /// </summary>
        private sealed class ObjectReferenceComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TypeReflection));

        private static readonly Type ObjectType = typeof(object);
        private static readonly Type StringType = typeof(string);
        private static readonly Type CharArrayType = typeof(char[]);
        private static readonly Type StringListType = typeof(List<string>);
        private static readonly Type StringArrayType = typeof(string[]);
        private static readonly Type ObjectArrayType = typeof(object[]);
        private static readonly Type KeyValuePairType = typeof(KeyValuePair<string, string>);

        /// <summary>
        /// Types that ShouldTypeBeAnalyzed rejects outright. Because typeof(object) is listed, a
        /// value whose runtime or passed type is exactly object is not walked.
        /// </summary>
        private static readonly List<Type> SafeTypes = new List<Type> {
            typeof(DateTime),
            typeof(DateTimeOffset),
            typeof(Guid),
            typeof(Version),
            typeof(TimeSpan),
            typeof(decimal),
            typeof(object),
            typeof(Type) // This intentionally skips reading Types
        };

        private readonly IPropAndFieldInfoCache _propAndFieldInfoCache;
        private readonly IConfiguration _config;
        /// <summary>
        /// Used only when the caller asks for removeDuplicates; defines which results count as the
        /// same.
        /// </summary>
        private readonly DistinctBodyInputsComparer _duplicateItemComparer = new DistinctBodyInputsComparer();
        /// <summary>
        /// When false, char arrays are still claimed by TryProcessSimpleType but produce no result,
        /// so they are not walked as ordinary arrays either.
        /// </summary>
        private readonly bool _shouldAddCharArrayResults;

        /// <summary>
        /// Limits are non-readonly so OnConfigChanged can replace them; a walk already running
        /// picks up new values at its next limit check.
        /// </summary>
        private int _maxDepth;
        private int _maxSourceCount;
        private int _maxErrorCount;

        /// <summary>
        /// Reads the three limits at construction and subscribes to config changes. The event then
        /// holds a reference to this instance until Dispose detaches it.
        /// </summary>
        public TypeReflection(IPropAndFieldInfoCache propAndFieldInfoCache, IConfiguration config, bool shouldAddCharArrayResults)
        {
            this._propAndFieldInfoCache = propAndFieldInfoCache;
            this._config = config;
            this._shouldAddCharArrayResults = shouldAddCharArrayResults;

            this._maxDepth = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
            this._maxSourceCount = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
            this._maxErrorCount = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");

            this._config.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Entry point. A null model gives an empty list. A single-element object[] is unwrapped so
        /// its element is walked and named with parameterName. Otherwise the object is walked with
        /// a fresh ProcessingData whose Name is parameterName and whose path starts empty.
        /// </summary>
        public List<BodyParsingInput> ProcessModelObject(object modelObject, bool assessEnabled, string parameterName, bool removeDuplicates = false)
        {
            List<BodyParsingInput> modelBindingResults = new List<BodyParsingInput>();
            if (modelObject == null)
            {
                return modelBindingResults;
            }

            object currentObj = null;

            // These are set in the JsonTypeReflection
            if (JTokenReflection.ProcessJsonToken(modelObject, modelBindingResults, assessEnabled))
            {
                currentObj = modelObject;
            }
            else
            {
                currentObj = modelObject;

                // check if the object is an array
                if (modelObject is object[] objectArray && objectArray.Length == 1)
                {
                    currentObj = objectArray[0];
                }

                if (currentObj != null)
                {
                    var type = currentObj.GetType();
                    var data = new ProcessingData(modelBindingResults, assessEnabled)
                    {
                        Name = parameterName,
                    };

                    ProcessModelObject(currentObj, type, data);
                }
            }

            // Every result is tagged with the same string: the walked object's full type name,
            // "@", and its GetHashCode. For an unwrapped array this names the element rather than
            // the array.
            if (assessEnabled && currentObj != null && modelBindingResults.Count > 0)
            {
                var originalObject = currentObj.GetType().FullName + "@" + currentObj.GetHashCode();

                foreach (BodyParsingInput item in modelBindingResults)
                {
                    item.OriginalObject = originalObject;
                }
            }

            // Distinct keeps the first of each duplicate in original order and returns a new list;
            // without the flag the caller's original list is returned, duplicates included.
            if (removeDuplicates &&
                modelBindingResults.Count > 0)
            {
                return modelBindingResults.Distinct(_duplicateItemComparer).ToList();
            }

            return modelBindingResults;
        }

        /// <summary>
        /// Enums, primitives, pointers and SafeTypes are leaves that cannot carry strings worth
        /// collecting. string is not primitive, so it passes here and is handled by
        /// TryProcessSimpleType.
        /// </summary>
        public static bool ShouldTypeBeAnalyzed(Type type)
        {
            // We don't need to analyze simple types
            if (type.IsEnum ||
                type.IsPrimitive ||
                type.IsPointer ||
                SafeTypes.Contains(type))
                return false;

            return true;
        }

        /// <summary>
        /// Reloads all three limits together if any one of them changed.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny(new string[] { "agent.dotnet.model_binding.max_tree_depth",
                                                    "agent.dotnet.model_binding.max_source_count",
                                                    "agent.dotnet.model_binding.max_error_count" }))
            {
                _maxDepth = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
                _maxSourceCount = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
                _maxErrorCount = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");
            }
        }

        /// <summary>
        /// Recursive core. The order matters: null and simple-type exits, the visited check, the
        /// JSON token hook, the limits, then simple, collection and complex handling. Any exception
        /// is counted in data.Errors, so repeated failures eventually stop the walk through the
        /// error limit.
        /// </summary>
        private void ProcessModelObject(object modelObject, Type type, ProcessingData data)
        {
            // Parameter string data.Name is created from the url property Name, relative to an Object, but data.ObjectGraphPath
            // is the degrees of separation to this object in the tree
            try
            {
                // Incremented before the early returns so the finally block always balances it;
                // depth is therefore the current nesting level, not a running total.
                data.Depth++;

                if (modelObject == null ||
                    type == null)
                {
                    return;
                }

                // We don't need to analyze simple nor pointer (non-primitives like pointer) types
                if (!ShouldTypeBeAnalyzed(type))
                {
                    return;
                }

                // Note - We do not want to check HasObjectBeenProcessedWithinRequest for strings (i.e. even if the same header,
                // or query value is used, we DO want to record them in modelBindingResults), so we check this here rather than
                // in ProcessModelObject()
                if (data.ObjectsProcessed.Contains(modelObject))
                {
                    // A string already seen is let through and recorded again. Any other repeated
                    // reference stops here, which also ends cycles in the object graph.
                    if (type != StringType)
                    {
                        Logger.Warn($"ProcessModelObject unable to continue, as the Object has already been processed (possible Circular Reference was detected)." +
                                    (Logger.IsDebugEnabled ?
                                    $"Object: {modelObject.GetType().Name}, Path: '{data.ObjectGraphPath}', Depth: {data.Depth}" : ""));
                        return;
                    }
                }
                // The object is marked before the JSON hook and the limit check, so an object
                // refused by the limits is still treated as visited within this call.
                data.ObjectsProcessed.Add(modelObject);

                // These are set in the JsonTypeReflection
                if (JTokenReflection.ProcessJsonToken(modelObject, data.Results, data.AssessEnabled))
                {
                    return;
                }

                // Each limit is exclusive. With a max depth of 10, depth 10 is walked and depth 11
                // is refused; the same holds for result and error counts.
                if (data.Depth > _maxDepth || data.Results.Count > _maxSourceCount || data.Errors > _maxErrorCount)
                {
                    Logger.Warn($"ProcessModelObject unable to continue, Results: {data.Results.Count} (Max: {_maxSourceCount}), " +
                                (Logger.IsDebugEnabled ?
                                $"Depth: {data.Depth} (Max: {_maxDepth}, Errors: {data.Errors} (Max: {_maxErrorCount})" : ""));
                    return;
                }
                else
                {
                    // Halves use integer division. With a max source count of 25 the threshold is
                    // 12, so the trace fires once 13 results exist.
                    var approachingLimitWarning = ((data.Depth > _maxDepth / 2) || (data.Results.Count > _maxSourceCount / 2) || (data.Errors > _maxErrorCount / 2));
                    // Log a warning if close to a limit
                    if (!data.ApproachingLimitWarningLogged && approachingLimitWarning)
                    {
                        Logger.Trace(() => $"ProcessModelObject processing will continue, but 50% of the Max limits have been reached, " +
                                           $"Results: {data.Results.Count} (Max: {_maxSourceCount}), Depth: {data.Depth} (Max: {_maxDepth}), Errors: {data.Errors} (Max: {_maxErrorCount})");
                        data.ApproachingLimitWarningLogged = true;
                    }
                }

                // Simple types first (likely strings values), if it isn't handled above...
                if (TryProcessSimpleType(modelObject, type, data))
                {
                    return;
                }

                // Now collections (enumerables and dictionaries), if it isn't handled above...
                if (TryProcessCollectionType(modelObject, type, data))
                {
                    return;
                }

                // Now just get all public properties of the type...
                ProcessComplexType(modelObject, type, data);
            }
            catch (Exception ex)
            {
                // Errors are counted and only traced, never rethrown, so the public caller
                // receives whatever results were gathered before the failure.
                data.Errors++;
                Logger.Trace(ex, $"Error while processing in ProcessModelObject");
                Logger.Trace(() => $"ProcessModelObject Error: {ex.Message}, whilst processing {modelObject?.GetType().Name ?? "<null>"} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            }
            finally
            {
                data.Depth--;
            }
        }

        /// <summary>
        /// Handles the three leaf shapes that produce results directly and returns true so nothing
        /// further walks them.
        /// </summary>
        private bool TryProcessSimpleType(object modelObject, Type type, ProcessingData data)
        {
            if (type == StringType)
            {
                // If it's a string, treat it like a single value
                var name = data.Name;
                var str = (string)modelObject;

                AddStringResult(name, str, data);
                return true;
            }
            else if (type == CharArrayType)
            {
                if (_shouldAddCharArrayResults == true)
                {
                    AddCharArrayResult((char[])modelObject, data);
                }
                return true;
            }
            else if (type == KeyValuePairType)
            {
                var kv = (KeyValuePair<string, string>)modelObject;

                // Attempt to create a new object graph path based off of the Key/Value resulting
                // in a better "name" for the string result
                AddStringResult(data.Name, kv.Key, data);
                AddStringResult(kv.Key, kv.Value, data);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks run from most specific to most general. string collections and object[] come
        /// first, then other arrays, then any type with a generic type in its base chain, and
        /// finally plain IEnumerable.
        /// </summary>
        private bool TryProcessCollectionType(object modelObject, Type type, ProcessingData data)
        {
            // In the case of strings we can't trust the .NET primitive value to be true of
            // the actual contents, so we have to check for string primative cast of
            // any collections
            if (type == StringListType ||
                type == StringArrayType)
            {
                ProcessStringEnumerable(modelObject, data);
                return true;
            }
            else if (type == ObjectArrayType)
            {
                ProcessObjectArray(modelObject, data);
                return true;
            }
            else if (type.IsArray)
            {
                ProcessObjectArray(modelObject, data, type.GetElementType());
                return true;
            }

            // We have to use GetGenericArguments here because of the case where BoolColourBubbles
            // inherits from Dictionary<bool, ColourBubble>; type.IsGenericType is false for this.
            if (HasGenericsInAnyParent(type, out var genericType))
            {
                // Any type with a generic ancestor is claimed here even when it is not an
                // ICollection. Such an object is only traced, and its fields are never read by
                // ProcessComplexType.
                if (modelObject is ICollection modelCollection)
                {
                    ProcessGenericCollectionType(modelCollection, genericType, data);
                }
                else
                {
                    Logger.Trace(() => $"TryProcessCollectionType unable to process Generic Type {modelObject.GetType().Name} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
                }

                return true;
            }

            if (typeof(IEnumerable).IsAssignableFrom(type))
            {
                if (modelObject is IEnumerable enumarable)
                {
                    // Each element is walked by its runtime type, under the current name and path.
                    foreach (var obj in enumarable)
                    {
                        if (obj != null)
                        {
                            ProcessModelObject(obj, obj.GetType(), data);
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the object's fields only. Properties are consulted just to map compiler backing
        /// fields back to property names. The name and path are saved first and restored in
        /// finally, so each field, and the caller's next sibling, starts from the parent's values.
        /// </summary>
        private void ProcessComplexType(object modelObject, Type type, ProcessingData data)
        {
            var currentName = data.Name;
            var currentObjectGraph = data.ObjectGraphPath;
            try
            {
                // Sped up by caching Property and Field info in TypeReflectionCache
                var info = _propAndFieldInfoCache.GetPropAndFieldInfoForType(type);

                if (info == null)
                {
                    return;
                }

                var propInfos = info.AllProperties;
                var fieldInfos = info.AllFields;

                if (propInfos == null ||
                    fieldInfos == null)
                {
                    return;
                }

                // Data properties (like ConstructorArguments.Name, not modelObject.ConstructorArguments.Name),
                // are String.Empty at this stage, because they're the parent
                foreach (var field in fieldInfos)
                {
                    try
                    {
                        var value = field.GetValue(modelObject);

                        if (value == null)
                        {
                            continue;
                        }

                        var fieldName = field.Name;
                        // Starts true and is cleared only for a backing field whose matching
                        // property has a non-public getter. Every other field is walked regardless
                        // of its own accessibility.
                        var isPublic = true;

                        // Sometimes properties create extra fields (i.e. "<Prop>k__BackingField"),
                        // so if we hit one of those, let's just process the raw property
                        if (fieldName.StartsWith("<") && fieldName.EndsWith(">k__BackingField"))
                        {
                            // Example: "<Email>k__BackingField" is 22 characters; 22 - 1 - 16 = 5,
                            // and Substring(1, 5) yields "Email".
                            var newLength = fieldName.Length - "<".Length - ">k__BackingField".Length;
                            var propName = fieldName.Substring(1, newLength);

                            foreach (var prop in propInfos)
                            {
                                if (prop.Name == propName)
                                {
                                    if (!prop.IsPublicGetter)
                                    {
                                        isPublic = false;
                                    }

                                    fieldName = prop.Name;
                                    break;
                                }
                            }
                        }

                        if (isPublic)
                        {
                            data.Name = fieldName;
                            // At the top level the path is the type name plus the field, e.g.
                            // "Customer/Email". Deeper down the existing path is extended instead,
                            // e.g. "Customer/Address/City".
                            data.ObjectGraphPath = GetNewObjectGraphPath(currentObjectGraph, type.Name, fieldName);

                            // A field declared as object or as an interface is walked by the
                            // runtime type of its value; otherwise the declared type is passed.
                            var fieldType = field.FieldType == ObjectType || field.FieldType.IsInterface ? value.GetType() : field.FieldType;
                            ProcessModelObject(value, fieldType, data);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing field is counted and skipped; the loop moves on to the next
                        // field of the same object.
                        data.Errors++;
                        Logger.Trace(ex, $"Error while processing in ProcessComplexTypeImpl");
                        Logger.Trace(() => $"ProcessComplexTypeImpl Error: {ex.Message}, whilst processing Field '{field.Name}' in {modelObject?.GetType().Name ?? "<null>"} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
                    }
                }
            }
            catch (Exception ex)
            {
                data.Errors++;
                Logger.Trace(ex, $"Error while processing in ProcessComplexType");
                Logger.Trace(() => $"ProcessComplexType Error: {ex.Message}, whilst processing {modelObject?.GetType().Name ?? "<null>"} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            }
            finally
            {
                data.Name = currentName;
                data.ObjectGraphPath = currentObjectGraph;
            }
        }

        /// <summary>
        /// Every element is recorded under the same name and path with no index; null or empty
        /// elements are dropped by AddStringResult.
        /// </summary>
        private static void ProcessStringEnumerable(object modelObject, ProcessingData data)
        {
            if (modelObject is IEnumerable<string> enumerable)
            {
                foreach (var str in enumerable)
                {
                    AddStringResult(data.Name, str, data);
                }
            }
            else
            {
                Logger.Trace(() => $"ProcessStringEnumerable unable to process {modelObject.GetType().Name}, {data.Name}, {data.ObjectGraphPath}");
            }
        }

        /// <summary>
        /// elementType, when given, comes from the array's declared element type and is used for
        /// every item. Otherwise each item's runtime type is used.
        /// </summary>
        private void ProcessObjectArray(object modelObject, ProcessingData data, Type elementType = null)
        {
            if (modelObject is object[] objectArray)
            {
                for (var i = 0; i < objectArray.Length; i++)
                {
                    var item = objectArray[i];
                    if (item != null)
                    {
                        var t = elementType == null ? item.GetType() : elementType;
                        ProcessModelObject(item, t, data);
                    }
                }
            }
            else
            {
                Logger.Trace(() => $"ProcessObjectEnumerable unable to process {modelObject.GetType().Name}, {data.Name}, {data.ObjectGraphPath}");
            }
        }

        /// <summary>
        /// type is the generic type found in the collection's base chain, not necessarily its
        /// runtime type. Name and path stay unchanged for all elements and entries.
        /// </summary>
        private void ProcessGenericCollectionType(ICollection collection, Type type, ProcessingData data)
        {
            var genericTypes = type.GetGenericArguments();
            // One type argument means elements are walked; an argument of object falls back to
            // each element's runtime type.
            if (genericTypes.Length == 1)
            {
                var gType = genericTypes[0];

                foreach (var c in collection)
                {
                    if (c != null)
                    {
                        var t = gType == ObjectType ? c.GetType() : gType;
                        ProcessModelObject(c, t, data);
                    }
                }
            }
            else if (genericTypes.Length == 2 &&
                     (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) ||
                      type.GetGenericTypeDefinition() == typeof(ReadOnlyDictionary<,>)))
            {
                var keyType = genericTypes[0];
                var keyTypeIsGeneric = keyType == ObjectType;

                var valType = genericTypes[1];
                var valTypeIsGeneric = valType == ObjectType;

                // Decided once per dictionary, not per entry. For Dictionary<bool, Foo> the keys
                // are skipped and only values are walked; string keys are walked and so recorded
                // as results.
                var keyShouldBeAnalyzed = keyTypeIsGeneric || ShouldTypeBeAnalyzed(keyType);
                var valShouldBeAnalyzed = valTypeIsGeneric || ShouldTypeBeAnalyzed(valType);

                foreach (DictionaryEntry kvp in (IDictionary)collection)
                {
                    if (keyShouldBeAnalyzed)
                    {
                        if (kvp.Key != null)
                        {
                            var keyObjectType = keyTypeIsGeneric ? kvp.Key.GetType() : keyType;
                            ProcessModelObject(kvp.Key, keyObjectType, data);
                        }
                    }

                    if (valShouldBeAnalyzed)
                    {
                        if (kvp.Value != null)
                        {
                            var valueObjectType = valTypeIsGeneric ? kvp.Value.GetType() : valType;
                            ProcessModelObject(kvp.Value, valueObjectType, data);
                        }
                    }
                }
            }
            else
            {
                Logger.Trace(() => $"ProcessGenericCollectionType unable to process {collection.GetType().Name} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            }
        }

        /// <summary>
        /// Null or empty values add nothing. The result takes the path current at the time of the
        /// call, not one built from name.
        /// </summary>
        private static void AddStringResult(string name, string modelObject, ProcessingData data)
        {
            if (!string.IsNullOrEmpty(modelObject))
            {
                var result = new BodyParsingInput(BodyParsingInputType.String, name, data.ObjectGraphPath)
                {
                    Value = modelObject
                };

                // In a few cases (HttpApplication.Items) the object we're adding has no property name (i.e. no
                // name),  so just use input...
                if (string.IsNullOrEmpty(result.Name))
                {
                    // Without this fallback a nameless value, such as an unwrapped collection
                    // element at the top level, would carry an empty name.
                    result.Name = "input";
                }

                data.Results.Add(result);
            }
        }

        /// <summary>
        /// Stores the array reference itself, not a copy. Null and zero-length arrays are skipped.
        /// </summary>
        private static void AddCharArrayResult(char[] modelObject, ProcessingData data)
        {
            if (modelObject != null && modelObject.Length != 0)
            {
                var bpObj = new BodyParsingInput(BodyParsingInputType.CharArray, data.Name, data.ObjectGraphPath)
                {
                    CharArray = modelObject,
                };

                data.Results.Add(bpObj);
            }
        }

        /// <summary>
        /// typeName is used only when no path exists yet; after that it is ignored.
        /// </summary>
        private static string GetNewObjectGraphPath(string objectGraphPath, string typeName, string itemName)
        {
            return !string.IsNullOrEmpty(objectGraphPath) ? $"{objectGraphPath}/{itemName}" : $"{typeName}/{itemName}";
        }

        /// <summary>
        /// Returns the first generic type found, starting at type itself and then walking BaseType.
        /// Interfaces are not considered, so a non-generic class that only implements generic
        /// interfaces returns false.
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
        /// Detaches the config handler; after this, the limits stay at their last values.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
