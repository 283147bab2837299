using DalteNo.Configurations;
using DalteNo.Logs;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LanlaTra.Product.Shared.BodyParsing {
    /// <summary>
    /// Used to look via Reflection for Telerik MVC DataRequest, and the MVC 
    /// BindingHelperInfo inputs no matter what the class structure
    /// </summary>
    public class TypeReflection : IDisposable {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TypeReflection));

        private readonly DistinctBodyInputsComparer _duplicateItemComparer = new DistinctBodyInputsComparer();

        private readonly IPropAndFieldInfoCache _propAndFieldInfoCache;
        private readonly IConfiguration _config;

        private static readonly Type ObjectType = typeof(object);
        private static readonly Type StringType = typeof(string);
        private static readonly Type CharArrayType = typeof(char[]);
        private static readonly Type StringListType = typeof(List<string>);
        private static readonly Type StringArrayType = typeof(string[]);
        private static readonly Type ObjectArrayType = typeof(object[]);
        private static readonly Type KeyValuePairType = typeof(KeyValuePair<string, string>);

        private static readonly List<Type> SafeTypes = new List<Type> {
            typeof(DateTime),
            typeof(DateTimeOffset),
            typeof(Guid),
            typeof(Version),
            typeof(TimeSpan), 
            typeof(Decimal),
            typeof(Object),
            typeof(Type)
        };

        private readonly bool _shouldAddCharArrayResults;
        private int _maxDepth;
        private int _maxSourceCount;
        private int _maxErrorCount;

        public TypeReflection(IPropAndFieldInfoCache propAndFieldInfoCache, IConfiguration config, bool shouldAddCharArrayResults) {
            _propAndFieldInfoCache = propAndFieldInfoCache;
            _config = config;
            _shouldAddCharArrayResults = shouldAddCharArrayResults;
            _maxDepth = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
            _maxSourceCount = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
            _maxErrorCount = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");
            _config.ConfigChanged += OnConfigChanged;
        }

        public List<BodyParsingInput> ProcessModelObject(object modelObject, bool assessEnabled, string parameterName, bool removeDuplicates = false) {
            var results = new List<BodyParsingInput>();

            if (modelObject == null) {
                return results;
            }

            object modelObjectToParse = null;
            // A JSON token is handled wholly by JTokenReflection; the reflective walk below runs
            // only for other objects.
            if (JTokenReflection.ProcessJsonToken(modelObject, results, assessEnabled)) {
                modelObjectToParse = modelObject;
            } else {
                modelObjectToParse = modelObject;
                // request.SearchParameters is always an object[] with 0 or one element
                if (modelObject is object[] obj && obj.Length == 1) {
                    modelObjectToParse = obj[0];
                }

                if (modelObjectToParse != null) {
                    var data = new ProcessingData(results, assessEnabled) { Name = parameterName };
                    ProcessModelObject(modelObjectToParse, modelObjectToParse.GetType(), data);
                }
            }

            // when assess is disabled just the raw json converted into BodyParsingInput was sent as the modelObject here, to process the different values as different parameters ($v0 $v1 etc)
            if (assessEnabled && modelObjectToParse != null && results.Count > 0) {
                // The tag combines type name and hash code, so all inputs from one call share it;
                // it is set only when assess is enabled and something was found.
                var originalObject = $"{modelObjectToParse.GetType().FullName}@{ modelObjectToParse.GetHashCode() }";
                foreach (var bpi in results) {
                    bpi.OriginalObject = originalObject;
                }
            }

            // With removeDuplicates false, or no results, the list is returned as built, keeping
            // order and repeats.
            if (!removeDuplicates || results.Count <= 0) {
                return results;
            }

            return results.Distinct(_duplicateItemComparer).ToList();
        }

        /// <summary>
        /// Enums, primitives, pointers and the listed value types carry no request text, so they
        /// are never walked; typeof(object) is listed, so a bare object declared type is rejected
        /// here.
        /// </summary>
        public static bool ShouldTypeBeAnalyzed(Type type) {
            if (type.IsEnum ||
                type.IsPrimitive ||
                type.IsPointer ||
                SafeTypes.Contains(type)
            ) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Limits are reread only when one of the three keys changes; a walk already running keeps
        /// reading the fields and picks up new values on its next check.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e) {
            if (e.ChangedContainsAny(
                "agent.dotnet.model_binding.max_tree_depth",
                "agent.dotnet.model_binding.max_source_count",
                "agent.dotnet.model_binding.max_error_count")
            ) {
                _maxDepth = _config.GetIntValue("agent.dotnet.model_binding.max_tree_depth");
                _maxSourceCount = _config.GetIntValue("agent.dotnet.model_binding.max_source_count");
                _maxErrorCount = _config.GetIntValue("agent.dotnet.model_binding.max_error_count");
            }
        }

        /// <summary>
        /// Core process logic for any kind of model binding object. 
        /// </summary>
        /// <param name="modelObject">model object</param>
        /// <param name="type">type of modelObject</param>
        /// <param name="data">processing data passed between recursions</param>
        #region ProcessModelObject
        private void ProcessModelObject(object modelObject, Type type, ProcessingData data) {
            try {
                // Depth rises on entry and falls in the finally block, so every early return and
                // every exception still restores it for the caller's next sibling.
                data.Depth++;
                if (modelObject == null) {
                    return;
                }

                if (type == null) {
                    return;
                }

                // this should never happen, but lets keep it
                var typeAnalyzed = ShouldTypeBeAnalyzed(type);
                if (!typeAnalyzed) {
                    return;
                }

                // ObjectsProcessed compares by reference, so only the very same object counts as
                // already seen; strings are let through anyway so repeated text still reaches
                // the result check below, while any other repeat stops here to break reference
                // cycles.
                if (data.ObjectsProcessed.Contains(modelObject)) {
                    if (type != StringType) {
                        Logger.Warn("ProcessModelObject unable to continue, as the Object has already been processed (possible Circular Reference was detected)." +
                                    $"Object: {modelObject.GetType().Name}, Path: '{data.ObjectGraphPath}', Depth: {data.Depth}");
                        return;
                    }
                } else {
                    // do not add the same string to the list next time, the way strings are processed: value is "" (obvius), key is the "Name" in the Node (harder to see)
                    // keep the whole process stop here to avoid adding the same string again
                    data.ObjectsProcessed.Add(modelObject);
                }

                // process json type object, which is: JProperty || JArray || JValue || JToken || JContainer
                if (JTokenReflection.ProcessJsonToken(modelObject, data.Results, data.AssessEnabled)) {
                    return;
                }

                // set up warnings so we can be aware that we're getting close or have reached limits, and investigate if necessary
                if (data.Depth <= _maxDepth && data.Results.Count <= _maxSourceCount && data.Errors <= _maxErrorCount) {
                    // log in hope we only get this once per request - not likely but hope is all we have right now
                    if (!data.ApproachingLimitWarningLogged && (data.Depth > _maxDepth / 2 || data.Results.Count > _maxSourceCount / 2 || data.Errors > _maxErrorCount / 2)) {
                        Logger.Trace(() => "ProcessModelObject processing will continue, but 50% of the Max limits have been reached, " +
                                          $"Results: {data.Results.Count} (Max: {_maxSourceCount}), " +
                                          $"Depth: {data.Depth} (Max: {_maxDepth}), " +
                                          $"Errors: {data.Errors} (Max: {_maxErrorCount})");
                        data.ApproachingLimitWarningLogged = true;
                    }
                } else {
                    Logger.Warn($"ProcessModelObject unable to continue, Results: {data.Results.Count} (Max: {_maxSourceCount}), " +
                               $"Depth: {data.Depth} (Max: {_maxDepth}, Errors: {data.Errors} (Max: {_maxErrorCount})");
                    return;
                }

                // check for Simple Processed Types            
                if (TryProcessSimpleType(modelObject, type, data)) {
                    return;
                }

                // at this point we can check if the type is a Collection, it it isn't try the last if statement
                if (TryProcessCollectionType(modelObject, type, data)) {
                    return;
                }

                // handled the same as object[] basically
                ProcessComplexType(modelObject, type, data);
            } catch (Exception ex) {
                data.Errors++;
                Logger.Trace(ex, "Error while processing in ProcessModelObject");
                Logger.Trace(() => $"ProcessModelObject Error: {ex.Message}, whilst processing " +
                                  $"{modelObject?.GetType().Name ?? "<null>"} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            } finally {
                data.Depth--;
            }
        }

        private bool TryProcessSimpleType(object modelObject, Type type, ProcessingData data) {
            if (type == StringType) {
                // Null and empty strings add nothing, but the type still counts as handled so no
                // further walking is tried.
                AddStringResult(data.Name, (string)modelObject, data);
                // this should be true always as it identifies it as a simple type, such as String, int, etc
                return true;
            }

            if (type == CharArrayType) {
                if (_shouldAddCharArrayResults) {
                    AddCharArrayResult((char[])modelObject, data);
                }
                // A char array counts as handled whether or not it is recorded, so it is never
                // walked as a collection of chars.
                return true;
            }

            if (type == KeyValuePairType) {
                var kvp = (KeyValuePair<string, string>)modelObject;
                // kvp.Key should never be null, but include a check
                AddStringResult(data.Name, kvp.Key, data);
                // do not add null kvp.Value
                AddStringResult(kvp.Key, kvp.Value, data);
                return true;
            }

            return false;
        }

        private bool TryProcessCollectionType(object modelObject, Type type, ProcessingData data) {
            if (type == StringListType || type == StringArrayType) {
                ProcessStringEnumerable(modelObject, data);
                return true;
            }

            // object[] typically applies to indexed properties e.g. [0], ProcessObjectArray handles these
            if (type == ObjectArrayType) {
                ProcessObjectArray(modelObject, data);
                return true;
            }

            // process most typed arrays, e.g. Type[0], Type[1]
            if (type.IsArray) {
                // The declared element type is passed down, so an element whose runtime type is a
                // subclass is walked by its declared type.
                ProcessObjectArray(modelObject, data, type.GetElementType());
                return true;
            }

            // collections with generic types and child types
            if (HasGenericsInAnyParent(type, out var genericParent)) {
                // using a collection from MS as a check to avoid including things like arrays which we will check differently
                var collection = modelObject as ICollection;
                if (collection != null) {
                    ProcessGenericCollectionType(collection, genericParent, data);
                } else {
                    Logger.Trace(() => "TryProcessCollectionType unable to process Generic Type " +
                                      $"{modelObject.GetType().Name} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
                }
                return true;
            }

            // The type check and the cast both must pass; elements are walked by runtime type,
            // with nulls returning early in ProcessModelObject.
            if (typeof(IEnumerable).IsAssignableFrom(type) && modelObject is IEnumerable enumerable) {
                foreach (var o in enumerable) {
                    // this enumerator managif could include things like:
                    // System.Collections.Hashtable, System.Collections.ListDictionaryInternal, Newtonsoft.Json.Linq.JContainer.JPropertyKeyedCollection, Newtonsoft.Json.Linq.JObject
                    ProcessModelObject(o, o?.GetType(), data);
                }
                return true;
            }

            return false;
        }

        private void ProcessComplexType(object modelObject, Type type, ProcessingData data) {
            var currentName = data.Name;
            var currentObjectGraph = data.ObjectGraphPath;
            try {
                PropAndFieldInfo objectPropAndFields = _propAndFieldInfoCache.GetPropAndFieldInfoForType(type);
                // Only fields are read; properties are used solely to map backing fields to names,
                // so both lists must be present or the type yields nothing.
                if (objectPropAndFields?.AllProperties != null && objectPropAndFields.AllFields != null) {
                    foreach (var field in objectPropAndFields.AllFields) {
                        try {
                            var value = field.GetValue(modelObject);
                            if (value == null) {
                                continue;
                            }

                            //  auto getter fields like <UserName>k__BackingField need this processing
                            var shouldContinue = true;
                            var propName = field.Name;
                            // Compiler-generated auto-property fields are named like
                            // <UserName>k__BackingField; for that name start 1 and length 25 - 1 -
                            // 16 = 8 give "UserName".
                            if (propName.StartsWith("<") && propName.EndsWith(">k__BackingField")) {
                                var start = 1; // because < character
                                var length = propName.Length - "<".Length - ">k__BackingField".Length;
                                var potentialProp = propName.Substring(start, length);
                                foreach (var prop in objectPropAndFields.AllProperties) {
                                    if (prop.Name == potentialProp) {
                                        // A backing field whose property has no public getter is
                                        // skipped, so only values a public getter would expose are
                                        // reported; a plain field with no matching property is
                                        // always walked under its own name.
                                        if (!prop.IsPublicGetter) {
                                            shouldContinue = false;
                                        }

                                        propName = prop.Name;
                                        break;
                                    }
                                }
                            }

                            if (shouldContinue) {
                                data.Name = propName;
                                data.ObjectGraphPath = GetNewObjectGraphPath(currentObjectGraph, type.Name, propName);
                                ProcessModelObject(value, field.FieldType == ObjectType || field.FieldType.IsInterface ? value.GetType() : field.FieldType, data);
                            }
                        } catch (Exception ex) {
                            data.Errors++;
                            Logger.Trace(ex, "Error while processing in ProcessComplexTypeImpl");
                            Logger.Trace(() => $"ProcessComplexTypeImpl Error: {ex.Message}, whilst processing Field '{field.Name}' in " +
                                              $"{modelObject?.GetType().Name ?? "<null>"} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
                        }
                    }
                }
            } catch (Exception ex) {
                data.Errors++;
                Logger.Trace(ex, "Error while processing in ProcessComplexType");
                Logger.Trace(() => $"ProcessComplexType Error: {ex.Message}, whilst processing " +
                                  $"{modelObject?.GetType().Name ?? "<null>"} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            } finally {
                // Name and path are shared state across the recursion, so they are put back in the
                // finally block; without this a sibling field would be reported under the previous
                // field's path.
                data.Name = currentName;
                data.ObjectGraphPath = currentObjectGraph;
            }
        }
        #endregion ProcessModelObject

        #region Hard Coded Type Processes
        private static void ProcessStringEnumerable(object modelObject, ProcessingData data) {
            if (modelObject is IEnumerable<string> enumerable) {
                foreach (var s in enumerable) {
                    AddStringResult(data.Name, s, data);
                }
            } else {
                Logger.Trace(() => "ProcessStringEnumerable unable to process " +
                                  $"{modelObject.GetType().Name}, {data.Name}, {data.ObjectGraphPath}");
            }
        }

        private void ProcessObjectArray(object modelObject, ProcessingData data, Type elementType = null) {
            // Reference-type arrays such as Foo[] pass this check through array covariance;
            // value-type arrays do not and are only traced.
            if (modelObject is object[] objArray) {
                for (var i = 0; i < objArray.Length; i++) {
                    var obj = objArray[i];
                    if (obj == null) {
                        continue;
                    }

                    var type = elementType;
                    if (elementType == null) {
                        type = obj.GetType();
                    }

                    ProcessModelObject(obj, type, data);
                }
            } else {
                Logger.Trace(() => "ProcessObjectEnumerable unable to process " +
                                  $"{modelObject.GetType().Name}, {data.Name}, {data.ObjectGraphPath}");
            }
        }

        private void ProcessGenericCollectionType(ICollection collection, Type type, ProcessingData data) {
            var genericArguments = type.GetGenericArguments();
            if (genericArguments.Length == 1) {
                var genericArgument = genericArguments[0];
                foreach (var entry in collection) {
                    if (entry != null) {
                        // A declared object element type gives no guidance, so the entry's runtime
                        // type is used so strings and arrays get their specific handling.
                        var entryType = genericArgument == ObjectType
                            ? entry.GetType()
                            : genericArgument;
                        ProcessModelObject(entry, entryType, data);
                    }
                }
            } else if (genericArguments.Length == 2 && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(ReadOnlyDictionary<,>))) {
                // Dictionary <T, T>
                var keyType = genericArguments[0];
                var genericKeyTypeWasObject = keyType == ObjectType;
                // An object key or value type is always walked, using the runtime type of each
                // entry; otherwise types that ShouldTypeBeAnalyzed rejects, such as int keys, are
                // skipped for the whole dictionary.
                var keyShouldBeProcessed = genericKeyTypeWasObject || ShouldTypeBeAnalyzed(keyType);
                var valueType = genericArguments[1];
                var genericValueTypeWasObject = valueType == ObjectType;
                var valueShoulBeProcessed = genericValueTypeWasObject || ShouldTypeBeAnalyzed(valueType);

                // IDictionary very specifically cannot be put through something like 
                // foreach (var kvp in (IDictionary<T, T>)collection) where T is type, don't ask y
                // DictionaryEntry is a structure, can't get value from key that easily
                foreach (DictionaryEntry kvp in (IDictionary)collection) {
                    if (keyShouldBeProcessed && kvp.Key != null) {
                        ProcessModelObject(kvp.Key, genericKeyTypeWasObject ? kvp.Key.GetType() : keyType, data);
                    }

                    if (valueShoulBeProcessed && kvp.Value != null) {
                        ProcessModelObject(kvp.Value, genericValueTypeWasObject ? kvp.Value.GetType() : valueType, data);
                    }
                }
            } else {
                Logger.Trace(() => "ProcessGenericCollectionType unable to process " +
                                  $"{collection.GetType().Name} ({type.Name}), {data.Name}, {data.ObjectGraphPath}");
            }
        }
        #endregion Hard Coded Type Processes

        #region Process Adds
        private static void AddStringResult(string name, string modelObject, ProcessingData data) {
            if (string.IsNullOrEmpty(modelObject)) {
                return;
            }

            var bpi = new BodyParsingInput(BodyParsingInputType.String, name, data.ObjectGraphPath) {
                Value = modelObject
            };

            // An input with no name falls back to "input", which is what top-level strings get
            // when parameterName is empty.
            if (string.IsNullOrEmpty(bpi.Name)) {
                bpi.Name = "input";
            }

            data.Results.Add(bpi);
        }

        private static void AddCharArrayResult(char[] modelObject, ProcessingData data) {
            if (modelObject != null && modelObject.Length > 0) {
                var bpi = new BodyParsingInput(BodyParsingInputType.CharArray, data.Name, data.ObjectGraphPath) {
                    CharArray = modelObject
                };
                data.Results.Add(bpi);
            }
        }
        #endregion Process Adds

        #region Utils
        /// <summary>
        /// Since this a backing field and we need just property name
        /// </summary>
        private static string GetNewObjectGraphPath(string objectGraphPath, string typeName, string itemName) {
            // The type name starts the path only at the top level; nested members append to the
            // parent path, e.g. "Order/Customer/Name".
            if (!string.IsNullOrEmpty(objectGraphPath)) {
                return $"{objectGraphPath}/{itemName}";
            }

            return $"{typeName}/{itemName}";
        }

        /// <summary>
        /// Check if a type is derived from a generic type
        /// </summary>
        private static bool HasGenericsInAnyParent(Type type, out Type genericParent) {

            // The first generic type found walking up the base chain is used, so for a class
            // derived from List<Foo> the arguments come from List<Foo>.
            while (type != null) {
                if (type.IsGenericType) {
                    genericParent = type;
                    return true;
                }
                type = type.BaseType;
            }

            genericParent = null;
            return false;
        }

        /// <summary>
        /// Unsubscribes from configuration changes, since the configuration event otherwise holds
        /// this instance alive.
        /// </summary>
        public void Dispose() {
            _config.ConfigChanged -= OnConfigChanged;
        }
        #endregion Utils

        /// <summary>
        /// Class holds processing data - used when passing along through parsing to prevent returning an entirely new model binding result
        /// 
        /// This was formerly passed through ProcessModelObject as separate args, and is sensative to large lists (as this seems to be constant¯\_(ツ)_/¯)
        /// This model allows us to track results, depth, error count and object processing (overload handling)
        /// </summary>
        private class ProcessingData {
            public string Name { get; set; }
            public string ObjectGraphPath { get; set; }
            public int Depth { get; set; }
            public int Errors { get; set; }
            public List<BodyParsingInput> Results { get; }
            public HashSet<object> ObjectsProcessed { get; }
            public bool AssessEnabled { get; }
            public bool ApproachingLimitWarningLogged { get; set; }

            public ProcessingData(List<BodyParsingInput> results, bool assessEnabled) {
                Name = string.Empty;
                ObjectGraphPath = string.Empty;
                Depth = 0;
                AssessEnabled = assessEnabled;
                Results = results;
                Errors = 0;
                // One set per top-level call, so objects seen in earlier requests do not block
                // later ones.
                ObjectsProcessed = new HashSet<object>(new ObjectReferenceComparer());
                ApproachingLimitWarningLogged = false;
            }
        }

        private sealed class ObjectReferenceComparer : IEqualityComparer<object> {
            bool IEqualityComparer<object>.Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
