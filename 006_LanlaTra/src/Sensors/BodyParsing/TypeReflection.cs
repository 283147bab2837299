/*
 * Walks a model object produced by request binding and flattens the text it holds into
 * BodyParsingInput records. The public ProcessModelObject first offers the object to
 * JTokenReflection, and only when that returns false does it recurse through the private overload.
 * That overload dispatches on the type it is given: strings and string collections become string
 * results; char arrays become char-array results only when the constructor flag allows it; arrays
 * and generic collections recurse into their elements; and any other type has its properties and
 * fields crawled through PropAndFieldInfoCache. Recursion stops below a fixed depth and skips
 * nulls, enums, primitives, pointers and a fixed list of types. In assess mode, all results from
 * one call are stamped with a shared object identifier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.BodyParsing
{
    public class TypeReflection
    {
        /// <summary>
        /// String is not a primitive, so it passes this check. Because object is on the safe list,
        /// a value whose type is given as object is skipped unless the caller first substitutes the
        /// value's runtime type, as the collection and object-array paths do.
        /// </summary>
        public static bool ShouldTypeBeAnalyzed(Type type)
        {
            // Size matter. For perf reasons we want to avoid reflecting on certain things that are likely to be present
            // every time, but highly unlikely to contain attacks
            return (!type.IsEnum
                    && !type.IsPrimitive
                    && !type.IsPointer
                    && !SafeTypes.Contains(type)
                    );
        }
        /// <summary>
        /// These cached Type instances are compared by reference in the dispatch chain, which is
        /// cheaper than testing assignability.
        /// </summary>
        private static Type _objectType = typeof(object);
        private static Type _stringType = typeof(string);
        private static Type _charArrayType = typeof(char[]);
        private static Type _stringListType = typeof(List<string>);
        private static Type _stringArrayType = typeof(string[]);
        private static Type _objectArrayType = typeof(object[]);
        /// <summary>
        /// Only the exact KeyValuePair&lt;string, string&gt; type matches; pairs of any other type
        /// arguments fall through to the generic-collection branch, which skips them because they
        /// are not ICollection.
        /// </summary>
        private static Type _keyValuePairType = typeof(KeyValuePair<string, string>);

        /// <summary>
        /// A linear search over eight entries on every check; no subtypes are matched, only these
        /// exact types.
        /// </summary>
        private static List<Type> SafeTypes = new List<Type>()
        {
            typeof(DateTime),
            typeof(DateTimeOffset),
            typeof(Guid),
            typeof(Version),
            typeof(TimeSpan),
            typeof(decimal),
            typeof(object),
            typeof(Type),
        };

        /// <summary>
        /// When false, char[] values produce no result at all, and they are not crawled as ordinary
        /// arrays either.
        /// </summary>
        private bool _shouldAddCharArrayResults;

        public TypeReflection(bool shouldAddCharArrayResults) {
            _shouldAddCharArrayResults = shouldAddCharArrayResults;
        }
        
        /// <summary>
        /// ModelBinding has happened. We can now analyze the object via reflection to find any suspicious data
        /// There is an n:n relationship between model complex objects and dictionary fields, with native fields in those objects.
        /// Further complicating things: the JSON.NET library may provide a reference to a JSON complex object, or parts of a complex object
        /// </summary>
        public List<BodyParsingInput> ProcessModelObject(Object modelObject, bool assessEnabled)
        {
            var results = new List<BodyParsingInput>();
            String originalObject;

            // A false return means JTokenReflection did not handle the object, so reflection
            // starts from an empty name and path at depth 0.
            if (!JTokenReflection.ProcessJsonToken(modelObject, results, assessEnabled)) {
                ProcessModelObject(String.Empty, modelObject, modelObject.GetType(), 0, results, String.Empty);
            }

            // Only used for assess mode for creating a unique identifier for each body object.
            // This allows the graphing of objects by name in TeamServer
            if (assessEnabled && results.Count > 0) {
                // The identifier is the full type name, an "@", and the hash code. Hash codes are
                // not unique, so two distinct objects of the same type may receive the same
                // identifier.
                originalObject =  modelObject.GetType().FullName + "@" + modelObject.GetHashCode();
                for (var index = 0; index < results.Count; index++)
                {
                    results[index].OriginalObject = originalObject;
                }
            }
            return results;
        }

        private void ProcessModelObject(String name, Object modelObject, Type type, int depth, List<BodyParsingInput> results, String objectGraphPath)
        {

            // Depth is incremented before the check, so the root object runs at depth 1 and
            // anything reaching depth 6 is dropped. The root plus four nested levels are
            // processed, and an array's elements count as one level below the array.
            depth++;
            if (depth > 5)
            {
                return;
            }

            if (modelObject == null)
            {
                return;
            }
            // This tests the declared type passed in, so a property declared as object is skipped
            // here even when it holds a string.
            if (!ShouldTypeBeAnalyzed(type))
            {
                return;
            }


            /// Strings. identity comparison first to long-circuit 25% of evaluations
            if (type == _stringType)
            {
                // An empty name is replaced with "input" inside AddStringResult, so a bare string
                // body still gets a name.
                AddStringResult(name, (String)modelObject, results, objectGraphPath);
            }
            /// CharArrays. These are iterated over one character at a time -- costly. Needs configuration property
            else if (type == _charArrayType)
            {
                if (_shouldAddCharArrayResults)
                {
                    AddCharArrayResult(name, (char[])modelObject, results, objectGraphPath);
                }
            }
            /// String Lists and String Arrays. Easier to call our helper method after propertyInfo.GetValue(), instead of inside a foreach over the left
            else if (type == _stringListType)
            {
                // Only the exact List<string> type lands here; derived list types go to the
                // generic branch.
                ProcessStringList(name, modelObject, results, objectGraphPath);
            }
            else if (type == _stringArrayType)
            {
                ProcessStringArray(name, modelObject, results, objectGraphPath);
            }
            /// Object Arrays
            else if (type == _objectArrayType)
            {
                ProcessObjectArray(name, modelObject, results, depth, objectGraphPath);
            }
            /// KeyValuePair<string, string>. Used in javascript JSON objects. C# objects will use dictionary
            else if (type == _keyValuePairType)
            {
                // The key is reported under the parent's name and the value under the key; for
                // example, the pair ("q", "x") under "filter" yields ("filter", "q") and ("q",
                // "x").
                var keyValuePairObject = (KeyValuePair<string, string>)modelObject;
                AddStringResult(name, keyValuePairObject.Key, results, objectGraphPath);
                AddStringResult(keyValuePairObject.Key, keyValuePairObject.Value, results, objectGraphPath);
            }
            /// Array handled as a special case per Microsoft recommendation
            else if (type.IsArray)
            {
                // Reached for arrays other than string[], object[] and char[].
                ProcessArrayType(name, modelObject, type, results, depth, objectGraphPath);
            }
            //Most common override: C# dynamic keyword; javascript JSON objects.
            else if (type.IsGenericType)
            {
                // Generic types that are not ICollection produce no results; they are not crawled
                // as complex types.
                var collection = modelObject as ICollection;
                if (collection != null)
                {
                    ProcessGenericCollectionType(name, collection, type, results, depth, objectGraphPath);
                }
            }
            else
            /// A complex type. Crawl it for items of interest (Fields of type string, string arrays, nested complexObjects, etc.)
            {
                // Child members take their graph path from the cached member info, not from this
                // call's path.
                ProcessComplexType(modelObject, type, results, depth, objectGraphPath);
            }
        }

        private static void AddStringResult(string name, String modelObject, List<BodyParsingInput> results, String objectGraphPath)
        {
            var result = new BodyParsingInput(BodyParsingInputType.String, name, objectGraphPath);
            result.Value = modelObject;
            if (String.IsNullOrEmpty(result.Name))
            {
                result.Name = "input";
            }
            results.Add(result);
        }

        private static void AddCharArrayResult(String name, char[] modelObject, List<BodyParsingInput> results, String objectGraphPath)
        {
            // Unlike string results, an empty name is kept as it is here.
            var result = new BodyParsingInput(BodyParsingInputType.CharArray, name, objectGraphPath);
            result.CharArray = modelObject;
            results.Add(result);
        }

        private void ProcessObjectArray(String name, Object modelObject, List<BodyParsingInput> results, int depth, String objectGraphPath)
        {
            var objectArray = modelObject as Object[];
            if (objectArray != null && objectArray.Length > 0)
            {
                // Each element's runtime type is used, because the declared object type would be
                // filtered out as a safe type.
                for (int c = 0; c < objectArray.Length; c++)
                {
                    var fieldValue = objectArray[c];

                    if (fieldValue != null)
                    {
                        var type = fieldValue.GetType();
                        if (ShouldTypeBeAnalyzed(type))
                        {
                            ProcessModelObject(name, fieldValue, type, depth, results, objectGraphPath);
                        }
                    }
                }
            }
        }

        private static void ProcessStringList(String name, Object modelObject, List<BodyParsingInput> results, String objectGraphPath)
        {
            var stringList = modelObject as List<String>;
            if (stringList != null && stringList.Count > 0)
            {
                for (int c = 0; c < stringList.Count; c++)
                {
                    AddStringResult(name, stringList[c], results, objectGraphPath);
                }
            }
        }

        private static void ProcessStringArray(String name, Object modelObject, List<BodyParsingInput> results, String objectGraphPath)
        {
            var stringArray = modelObject as String[];
            if (stringArray != null && stringArray.Length > 0)
            {
                for (int c = 0; c < stringArray.Length; c++)
                {
                    AddStringResult(name, stringArray[c], results, objectGraphPath);
                }
            }
        }

        private void ProcessArrayType(String name, Object modelObject, Type type, List<BodyParsingInput> results, int depth, String objectGraphPath)
        {
            // The as-cast works only for single-dimension arrays of reference types through array
            // covariance; int[] or any multi-dimensional array yields null and is skipped, while
            // jagged arrays such as string[][] are walked.
            var array = modelObject as Object[];

            if(array != null && array.Length > 0)
            {
                //Yes, you can have 2-d arrays
                Type underlyingType = type.GetElementType();
                for(int c = 0; c < array.Length; c++)
                {
                    // The declared element type is passed rather than the runtime type, so an
                    // element of a derived type is crawled by its base type's members; null
                    // elements are dropped by the recursion.
                    ProcessModelObject(name, array[c], underlyingType, depth, results, objectGraphPath);
                }
            }
        }

        private void ProcessGenericCollectionType(String name, ICollection collection, Type type, List<BodyParsingInput> results, int depth, String objectGraphPath)
        {
            if (collection == null)
            {
                return;
            }
            var parameters = type.GetGenericArguments();

            // Single-argument collections such as lists and sets are handled here; an object item
            // type is replaced with each item's runtime type.
            if (parameters.Length == 1)
            {
                var innerType = parameters[0];
                foreach (var item in collection)
                {
                    if (item != null)
                    {
                        Type itemType = innerType == _objectType ? item.GetType() : innerType;
                        ProcessModelObject(name, item, itemType, depth, results, objectGraphPath);
                    }
                }
            }
            else if (parameters.Length == 2 && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                // Only Dictionary<,> itself is walked; other collections with two type arguments
                // produce nothing.
                var key = parameters[0];
                var isObjKeyType = key == _objectType;
                // Whether keys and values are visited is decided once from the declared types;
                // object types are resolved to runtime types for each entry.
                var smartObjType = isObjKeyType || ShouldTypeBeAnalyzed(key);
                var val = parameters[1];
                var isObjValType = val == _objectType;
                var valSmartObjType = isObjValType || ShouldTypeBeAnalyzed(val);

                foreach (DictionaryEntry pair in (IDictionary) collection)
                {
                    if (smartObjType)
                    {
                        // Keys and values are both reported under the dictionary's own name, not
                        // under the key.
                        ProcessModelObject(name, pair.Key, isObjKeyType ? pair.Key.GetType() : key, depth, results, objectGraphPath);
                    }
                    if (valSmartObjType)
                    {
                        // For a null value declared as object, the declared type is passed and the
                        // recursion then returns on the null.
                        ProcessModelObject(name, pair.Value, isObjValType && pair.Value != null ? pair.Value.GetType() : val, depth, results, objectGraphPath);
                    }
                }
            }
        }

        private void ProcessComplexType(Object modelObject, Type type, List<BodyParsingInput> results, int depth, String objectGraphPath)
        {
            // When the cache returns null, the object yields no results.
            PropAndFieldInfo infoForType = PropAndFieldInfoCache.GetPropAndFieldInfoForType(objectGraphPath, type);
            if (infoForType == null)
            {
                return;
            }
            List<TelrarioPropInfo> properties = infoForType.Properties;
            
            if (properties != null)
            {
                int propIndex;
                for (propIndex = 0; propIndex < properties.Count; propIndex++)
                {
                    object propValue = null;
                    var propInfo = properties[propIndex];
                    try
                    {
                        // A getter failure leaves propValue null and the property is skipped;
                        // exceptions of other types are not caught here and propagate.
                        propValue = propInfo.GetValue(modelObject, null);
                    }
                    catch (TargetInvocationException ex)
                    {
                        Logging.LogVerbose(string.Format("Error reflecting property '{0}' for type:'{1}': Error:{2}. Inner:{3}", propInfo.Name, type.Name, ex, ex.InnerException));
                    }
                    catch (TargetParameterCountException ex)
                    {
                        Logging.LogVerbose(string.Format("Error reflecting property '{0}' for type:'{1}': Error:{2}", propInfo.Name, type.Name, ex));
                    }
                    //We've got a property value
                    if (propValue != null)
                    {
                        ProcessModelObject(propInfo.Name, propValue, propInfo.PropertyType, depth, results, propInfo.ObjectGraphPath);
                    }
                }
            }
            List<TelrarioFieldInfo> fields = infoForType.Fields;
            if (fields != null)
            {
                int fieldIndex;
                for (fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
                {
                    var fieldInfo = fields[fieldIndex];
                    // Field reads have no exception handling, unlike property reads above.
                    object fieldObj = fieldInfo.GetValue(modelObject);
                    if (fieldObj != null)
                    {
                        ProcessModelObject(fieldInfo.Name, fieldObj, fieldInfo.FieldType, depth, results, fieldInfo.ObjectGraphPath);
                    }
                }
            }
        }
    }
}
