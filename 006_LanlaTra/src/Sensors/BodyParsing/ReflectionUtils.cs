/*
 * Collects every string, and optionally every char array, reachable from a bound model object as
 * BodyParsingInput entries for input analysis. TypeReflection.ProcessModelObject first offers the
 * object to JTokenReflection; if that declines, a private recursive walker dispatches on the
 * declared type, expanding strings, string lists and arrays, object arrays, key-value pairs,
 * generic collections, dictionaries and, last, an object's instance properties and fields. Those
 * member lists come from PropAndFieldInfoCache, which filters out value-like types and memoizes
 * per path and type. Recursion stops after five levels, and in assessment mode results are stamped
 * with the root object's identity.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using DalteNo.Extensions;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Sensors.BodyParsing
{
    /// <summary>
    /// Members of one type worth descending into; either list stays null when no member qualifies,
    /// so readers check for null as well as emptiness.
    /// </summary>
    public class PropAndFieldInfo
    {
#region Properties

        public List<TelrarioPropInfo> Properties { get; set; }

        public List<TelrarioFieldInfo> Fields { get; set; }

#endregion
    }

    public static class PropAndFieldInfoCache
    {
#region Methods

        /// <summary>
        /// Gets or sets the cache of property and field info shared among all TypeReflection instances.
        /// </summary>
        private static ConcurrentDictionary<Tuple<string, Type>, PropAndFieldInfo> _cache;

        /// <summary>
        /// Instance members only, public and non-public, so a model's private state is inspected
        /// too while static members never are.
        /// </summary>
        private static BindingFlags _fieldBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static BindingFlags _propertyBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty;


        /// <summary>
        /// Initializes the concurrent dictionary. Must only be called once per application.
        /// </summary>
        public static void Initialize()
        {
            // Until this runs the cache is null and every lookup rebuilds the member lists; the
            // null check keeps an existing dictionary on a repeated call.
            if(_cache is null)
            {
                _cache = new ConcurrentDictionary<Tuple<string, Type>, PropAndFieldInfo>();
            }
        }


        public static PropAndFieldInfo GetPropAndFieldInfoForType(string objectGraphPath, Type type)
        {
            // Types from assemblies built with Reflection.Emit have a ModuleBuilder as manifest
            // module; their member lists are computed on every call and never stored.
            if(_cache is null || type.Assembly.ManifestModule is ModuleBuilder)
            {
                return BuildPropAndFieldInfoForType(objectGraphPath, type);
            }

            // The factory can run more than once under contention; its result is keyed by path and
            // type, so each path reaching a type keeps its own cached entries.
            return _cache.GetOrAdd(Tuple.Create(objectGraphPath, type), (value) => BuildPropAndFieldInfoForType(objectGraphPath, type));
        }


        /// <summary>
        /// Keeps only members whose declared type passes ShouldTypeBeAnalyzed, so a member declared
        /// as int, an enum, DateTime or object is never read. Example: a class with auto-properties
        /// string Name, int Age and string Email yields the properties Name and Email and no
        /// fields.
        /// </summary>
        private static PropAndFieldInfo BuildPropAndFieldInfoForType(string objectGraphPath, Type type)
        {
            var retval = new PropAndFieldInfo();

            PropertyInfo[] allPropertyInfo = type.GetProperties(_propertyBindingFlags);

            if(allPropertyInfo != null && allPropertyInfo.Length > 0)
            {
                var assessedPropInfo = new List<TelrarioPropInfo>();
                for(int i = 0; i < allPropertyInfo.Length; ++i)
                {
                    PropertyInfo  thisPropertyInfo = allPropertyInfo[i];
                    if(TypeReflection.ShouldTypeBeAnalyzed(thisPropertyInfo.PropertyType))
                    {
                        assessedPropInfo.Add(new TelrarioPropInfo(objectGraphPath, type.Name, thisPropertyInfo));
                    }
                }

                if(assessedPropInfo.Count > 0)
                {
                    retval.Properties = assessedPropInfo;
                }
            }

            FieldInfo[] allFieldInfo = type.GetFields(_fieldBindingFlags);

            if(allFieldInfo != null && allFieldInfo.Length > 0)
            {
                var assessedFieldInfo = new List<TelrarioFieldInfo>();
                for(int i = 0; i < allFieldInfo.Length; ++i)
                {
                    FieldInfo thisFieldInfo = allFieldInfo[i];
                    // Auto-property backing fields carry this compiler-generated marker in their
                    // names; skipping them stops one value being reported through its property and
                    // again through its field.
                    if(TypeReflection.ShouldTypeBeAnalyzed(thisFieldInfo.FieldType) &&
                            !thisFieldInfo.Name.Contains("k__BackingField"))
                    {
                        assessedFieldInfo.Add(new TelrarioFieldInfo(objectGraphPath, type.Name, thisFieldInfo));
                    }
                }

                if(assessedFieldInfo.Count > 0)
                {
                    retval.Fields = assessedFieldInfo;
                }
            }

            return retval;
        }

#endregion
    }

    /// <summary>
    /// This class provides generalized reflection over input for analysis/discovery, such as in our input growth heuristics
    /// </summary>
    public class TypeReflection
    {
#region Fields
        #region Constants
        /// <summary>
        /// Compared with == in the dispatcher, so subclasses and other generic instantiations do
        /// not match these.
        /// </summary>
        private static readonly Type _objectType = typeof(object);
        private static readonly Type _stringType = typeof(string);
        private static readonly Type _charArrayType = typeof(char[]);
        private static readonly Type _stringListType = typeof(List<string>);
        private static readonly Type _stringArrayType = typeof(string[]);
        private static readonly Type _objectArrayType = typeof(object[]);
        private static readonly Type _keyValuePairType = typeof(KeyValuePair<string, string>);

        /// <summary>
        /// Value-like types whose contents are never walked; object is included, so a member or
        /// element declared as object is skipped unless the caller first substitutes the runtime
        /// type.
        /// </summary>
        private static readonly List<Type> SafeTypes = new List<Type>()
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

#endregion

#endregion

        /// <summary>
        /// When false, char[] values are dropped instead of reported.
        /// </summary>
        private bool _shouldAddCharArrayResults;

#region Constructor

        public TypeReflection(bool shouldAddCharArrayResults)
        {
            _shouldAddCharArrayResults = shouldAddCharArrayResults;
        }
#endregion
        /// <summary>
        /// This method supplies a list of BodyParsingInputs to see if our input analysis should happen on model objects that
        /// otherwise aren't recognized by standard inspection. 
        /// </summary>
        public List<BodyParsingInput> ProcessModelObject(object modelObject, bool assessEnabled)
        {
            var result = new List<BodyParsingInput>();

            // A recognized JSON token is handled entirely by JTokenReflection; only when it
            // returns false does the generic walk start, with an empty name, an empty path and
            // depth zero.
            if (!JTokenReflection.ProcessJsonToken(modelObject, result, assessEnabled))
            {
                ProcessModelObject(string.Empty, modelObject, modelObject.GetType(), 0, result, string.Empty);
            }

            // This is for assessment mode - where we will be keeping track of the object that our input originated data from.
            // We will use this value to determine if later lookups are associated with where we created an input.
            if (assessEnabled && result.Count > 0)
            {
                // Combines the root type's full name with its hash code, for example
                // "Shop.Order@46104728", and every result from this call receives the same tag.
                string compositeObject = $"{modelObject.GetType().FullName}@{modelObject.GetHashCode()}";
                for (int i = 0; i < result.Count; i++)
                {
                    result[i].OriginalObject = compositeObject;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false for enums, primitives such as int, bool or char, pointers and the listed
        /// value-like types; string, arrays and any other class or struct return true.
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
        /// Depth is incremented before the check, so the root runs at depth 1, five nested levels
        /// are processed and the sixth returns at once. Children receive the already incremented
        /// value, adding one level each.
        /// </summary>
        private void ProcessModelObject(string name, object modelObject, Type type, int depth, List<BodyParsingInput> results, string objectGraphPath)
        {
            depth++;
            if (depth > 5)
            {
                return;
            }

            if (modelObject == null)
            {
                return;
            }

            // Tested on the declared type passed in, which need not be the runtime type; a type of
            // object stops here.
            if (!ShouldTypeBeAnalyzed(type))
            {
                return;
            }

            // The exact-type branches precede the IsArray and IsGenericType tests so string[],
            // char[], object[], List<string> and KeyValuePair<string,string> get dedicated
            // handling instead of the general array or collection paths.
            if (type == _stringType)
            {
                AddStringResult(name, (string)modelObject, results, objectGraphPath);
            }
            else if (type == _charArrayType)
            {
                if (_shouldAddCharArrayResults)
                {
                    AddCharArrayResult(name, (char[])modelObject, results, objectGraphPath);
                }
            }
            else if (type == _stringListType)
            {
                ProcessStringList(name, modelObject, results, objectGraphPath);
            }
            else if (type == _stringArrayType)
            {
                ProcessStringArray(name, modelObject, results, objectGraphPath);
            }
            else if (type == _objectArrayType)
            {
                ProcessObjectArray(name, modelObject, results, depth, objectGraphPath);
            }
            else if (type == _keyValuePairType)
            {
                // The key is reported under the outer name and the value under the key. Example:
                // name "headers" with the pair ("id", "42") gives the results ("headers", "id")
                // and ("id", "42").
                var kvp = (KeyValuePair<string, string>)modelObject;

                AddStringResult(name, kvp.Key, results, objectGraphPath);
                AddStringResult(kvp.Key, kvp.Value, results, objectGraphPath);

            }
            else if (type.IsArray)
            {
                ProcessArrayType(name, modelObject, type, results, depth, objectGraphPath);
            }
            else if (type.IsGenericType)
            {
                // Generic types that are not ICollection, such as Nullable or a key-value pair of
                // other type arguments, produce nothing.
                if (modelObject is ICollection collection)
                {
                    ProcessGenericCollectionType(name, collection, type, results, depth, objectGraphPath);
                }
            }
            else
            {
                // Any other class or struct is expanded member by member through the cache.
                ProcessComplexType(modelObject, type, results, depth, objectGraphPath);
            }
        }

        /// <summary>
        /// The value may be null, for instance a null list element, and is still added. An empty
        /// name becomes "input", which is what a top-level string receives since the walk starts
        /// with an empty name.
        /// </summary>
        private static void AddStringResult(string name, string modelObject,
            List<BodyParsingInput> results, string objectGraphPath)
        {
            var result = new BodyParsingInput(BodyParsingInputType.String, name, objectGraphPath);
            result.Value = modelObject;
            if (String.IsNullOrEmpty(result.Name))
            {
                result.Name = "input";
            }

            results.Add(result);
        }

        /// <summary>
        /// Unlike AddStringResult, no default name is applied here.
        /// </summary>
        private static void AddCharArrayResult(string name, char[] modelObject,
            List<BodyParsingInput> results, string objectGraphPath)
        {
            var result = new BodyParsingInput(BodyParsingInputType.CharArray, name, objectGraphPath);
            result.CharArray = modelObject;
            results.Add(result);
        }

        /// <summary>
        /// Elements are declared as object, so each one's runtime type is taken before dispatch;
        /// null elements and types failing ShouldTypeBeAnalyzed are skipped.
        /// </summary>
        private void ProcessObjectArray(string name, object modelObject, List<BodyParsingInput> results, int depth, string objectGraphPath)
        {
            var inputArray = modelObject as object[];

            if (inputArray != null && inputArray.Length > 0)
            {
                for (int i = 0; i < inputArray.Length; i++)
                {
                    object element = inputArray[i];
                    if (element != null)
                    {
                        var inputType = element.GetType();
                        if (ShouldTypeBeAnalyzed(inputType))
                        {
                            ProcessModelObject(name, element, inputType, depth, results, objectGraphPath);
                        }
                    }
                }
            }
        }

        private static void ProcessStringList(string name, object modelObject, List<BodyParsingInput> results, string objectGraphPath)
        {
            var list = modelObject as List<string>;
            if (list != null && list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    AddStringResult(name, list[i], results, objectGraphPath);
                }
            }
        }

        private static void ProcessStringArray(string name, object modelObject, List<BodyParsingInput> results, string objectGraphPath)
        {
            var array = modelObject as string[];
            if (array != null && array.Length > 0)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    AddStringResult(name, array[i], results, objectGraphPath);
                }
            }
        }

        /// <summary>
        /// The object[] cast succeeds for arrays of any reference element type through array
        /// covariance but yields null for value-type arrays such as int[], which are then skipped.
        /// Elements are dispatched by the declared element type, not their runtime type.
        /// </summary>
        private void ProcessArrayType(string name, object modelObject, Type type, List<BodyParsingInput> results, int depth, string objectGraphPath)
        {
            var list = modelObject as object[];
            if (list != null && list.Length > 0)
            {
                var arrayElementType = type.GetElementType();

                for (int i = 0; i < list.Length; i++)
                {
                    ProcessModelObject(name, list[i], arrayElementType, depth, results, objectGraphPath);
                }
            }
        }

        private void ProcessGenericCollectionType(string name, ICollection collection, Type type, List<BodyParsingInput> results, int depth, string objectGraphPath)
        {
            if (collection == null)
            {
                return;
            }

            var genericTypes = type.GetGenericArguments();

            // Single-argument generics such as List<T> or HashSet<T> are enumerated; an element
            // type of object is replaced by each item's runtime type, otherwise the declared type
            // is used.
            if (genericTypes.Length == 1 )
            {
                Type collectionType = genericTypes[0];

                foreach (var item in collection)
                {
                    if (item != null)
                    {
                        var itemType = collectionType == _objectType ? item.GetType() : collectionType;
                        ProcessModelObject(name, item, itemType, depth, results, objectGraphPath);
                    }
                }
            }
            else if (genericTypes.Length == 2 && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                // Dictionary<,> is the only two-argument generic handled; others fall through and
                // produce nothing. A key or value declared as object is analyzed using each
                // entry's runtime type.
                Type keyType = genericTypes[0];
                var keyIsObjectType = keyType == _objectType;
                var keyShouldBeAnalyzed = keyIsObjectType || ShouldTypeBeAnalyzed(keyType);

                Type valueType = genericTypes[1];
                var valueIsObjectType = valueType == _objectType;
                var valueShouldBeAnalyzed = valueIsObjectType || ShouldTypeBeAnalyzed(valueType);

                // Keys and values are both reported under the dictionary's own name, not under the
                // key.
                foreach (DictionaryEntry item in (IDictionary)collection)
                {
                    if (keyShouldBeAnalyzed)
                    {
                        ProcessModelObject(name, item.Key, keyIsObjectType ? item.Key.GetType() : keyType, depth, results, objectGraphPath);
                    }

                    if (valueShouldBeAnalyzed)
                    {
                        // A null value yields a null type here, which is harmless because the
                        // walker returns on a null object before it uses the type.
                        ProcessModelObject(name, item.Value, valueIsObjectType ? item.Value?.GetType() : valueType, depth, results, objectGraphPath);
                    }
                }
            }
        }

        /// <summary>
        /// Properties are read before fields, each value passed to the walker with its member name,
        /// declared type and the path stored on the cached member.
        /// </summary>
        private void ProcessComplexType(object modelObject, Type type, List<BodyParsingInput> results, int depth, string objectGraphPath)
        {
            PropAndFieldInfo propAndFieldInfo = PropAndFieldInfoCache.GetPropAndFieldInfoForType(objectGraphPath, type);

            if (propAndFieldInfo is null)
            {
                return;
            }

            List<TelrarioPropInfo> properties = propAndFieldInfo.Properties;

            if (properties != null && properties.Count > 0)
            {
                for(int i = 0; i < properties.Count; ++i)
                {
                    object object_ = null;
                    var thisProperty = properties[i];
                    // A getter that throws surfaces as TargetInvocationException, and reading an
                    // indexer property without arguments raises TargetParameterCountException;
                    // either is logged at verbose level and that property is skipped.
                    try
                    {
                        object_ = thisProperty.GetValue(modelObject, null);
                    }
                    catch (TargetInvocationException tie)
                    {
                        Logging.LogVerbose(() => $"Error reflecting property '{thisProperty.Name}' for type:'{type.Name}': Error:{tie}. Inner:{tie?.InnerException}");
                    }
                    catch (TargetParameterCountException tpce)
                    {
                        Logging.LogVerbose(() => $"Error reflecting property '{thisProperty.Name}' for type:'{type.Name}': Error:{tpce}");
                    }

                    if (object_ != null)
                    {
                        ProcessModelObject(thisProperty.Name, object_, thisProperty.PropertyType, depth, results, thisProperty.ObjectGraphPath);
                    }
                }
            }

            List<TelrarioFieldInfo> fields = propAndFieldInfo.Fields;

            if (fields != null && fields.Count > 0)
            {
                for(int i = 0; i < fields.Count; ++i)
                {
                    TelrarioFieldInfo thisField = fields[i];
                    object value;

                    value = thisField.GetValue(modelObject);

                    // Only non-null values recurse, so a null field adds no result.
                    if (value != null)
                    {
                        ProcessModelObject(thisField.Name, value, thisField.FieldType, depth, results, thisField.ObjectGraphPath);
                    }
                }
            }

        }
    }
}
