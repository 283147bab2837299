/*
 * Walks an arbitrary model object graph by reflection and collects the strings it reaches, and
 * optionally char arrays, as BodyParsingInput entries. ProcessModelObject first offers the object
 * to JTokenReflection, and only if that declines does the recursive TraceTypeProperties choose a
 * handler by type: strings, string lists and arrays, object arrays, other arrays, one-argument
 * generic collections, Dictionary instances, or plain objects whose properties and fields come
 * from PropAndFieldInfoCache. Every handler calls back into TraceTypeProperties with the same
 * output list and the current depth, so all branches share one five-level limit. When assessment
 * is on, every collected entry is tagged with one identifier for the top-level object.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;

namespace LanlaTra.Sensors.BodyParsing
{
    /// <summary>
    /// This class uses Type Reflection to go through the complex model object. The eventual goal
    /// here is to find the strings inside of the object so they can be tested for attacks.
    /// </summary>
    public class TypeReflection
    {
        /// <summary>
        /// These Type instances are compared by reference in TraceTypeProperties; objectType also
        /// marks a generic argument of object, meaning the element type must be taken from each
        /// runtime instance instead.
        /// </summary>
        private static Type objectType = typeof(object);
        private static Type stringType = typeof(string);
        private static Type charArrType = typeof(char[]);
        private static Type stringListType = typeof(List<string>);
        private static Type stringArrType = typeof(string[]);
        private static Type objectArrType = typeof(object[]);
        /// <summary>
        /// Only KeyValuePair&lt;string, string&gt; matches exactly; a pair such as
        /// KeyValuePair&lt;string, int&gt; is a generic type that is not an ICollection, so it
        /// yields nothing.
        /// </summary>
        private static Type kvpType = typeof(KeyValuePair<string, string>);

        /// <summary>
        /// Basic types to be ignored
        /// </summary>
        private static List<Type> typeIgnoreList = new List<Type>()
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
        /// When false, char[] values are dropped entirely instead of being reported.
        /// </summary>
        private bool shouldAddCharArrayResults;
        public TypeReflection(bool shouldAddCharArrayResults)
        {
            this.shouldAddCharArrayResults = shouldAddCharArrayResults;
        }

        /// <summary>
        /// Builds a new list on each call; callers get only the inputs found in this one graph.
        /// </summary>
        public List<BodyParsingInput> ProcessModelObject(object modelObject, bool assessEnabled)
        {
            var inputList = new List<BodyParsingInput>();

            // JTokenReflection fills inputList itself and returns whether it handled the object,
            // so the reflection walk below runs only for non-JSON objects.
            bool wasJsonToken = JTokenReflection.ProcessJsonToken(modelObject, inputList, assessEnabled);

            if (!wasJsonToken)
            {
                // Starts with an empty name and path at depth 0; TraceTypeProperties increments
                // before checking, so the top object counts as depth 1.
                TraceTypeProperties(string.Empty, modelObject, modelObject.GetType(), 0, inputList, string.Empty);
            }

            if (assessEnabled && inputList.Count > 0)
            {
                // Append this graph's uniquely identifying information to the name
                // (We only care to test each top-level graph once)
                var modelObjectName = $"{modelObject.GetType().FullName}@{modelObject.GetHashCode()}";
                // For example, an object of type MyApp.Order whose hash code is 42 tags every
                // entry with "MyApp.Order@42", letting all strings from one graph be grouped.
                for (int i = 0; i < inputList.Count; i++)
                {
                    inputList[i].OriginalObject = modelObjectName;
                }
            }

            return inputList;
        }

        /// <summary>
        /// <image url="$(ProjectDir)\Documents\Images\ShouldTypeBeAnalyzed.png" scale="1">
        /// ShouldTypeBeAnalyzed(type)
        /// </image>
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool ShouldTypeBeAnalyzed(Type type)
        {
            // Enums, primitives such as int, bool or char, pointers and the listed value-like
            // types hold no free text. Note that typeof(object) is listed, so a member declared as
            // object is skipped even if it holds a string.
            if (type.IsEnum || type.IsPrimitive || type.IsPointer || typeIgnoreList.Contains(type))
            {
                // We don't care about enums or primitives
                return false;
            }

            return true;
        }

        /// <summary>
        /// <image url="$(ProjectDir)\Documents\Images\TraceTypeProperties.png" scale="1">
        /// TraceTypeProperties(objectName, object, type, currentDepth, inputList, objectGraphPath)
        /// </image>
        /// </summary>
        private void TraceTypeProperties(string objectName, object modelObject, Type modelObjectType, int currentDepth, List<BodyParsingInput> inputList, string objectGraphPath)
        {
            // Iterate through obj properties to be transformed to a string
            // Cut it off at a depth of five because we don't want it to go
            // infinitely deep
            currentDepth++;
            // Depth trace: top object 1, its property 2, and so on, so a string four members below
            // the top (depth 5) is reported while anything one level deeper is dropped. Each array
            // or collection level also uses up one depth.
            if (currentDepth > 5)
            {
                return;
            }

            // Null elements can arrive from AddArrayOfObjects, which does not filter them first.
            if (modelObject == null)
            {
                return;
            }

            // Checks the type passed in, which is usually the declared member or element type and
            // not the runtime type.
            if (!ShouldTypeBeAnalyzed(modelObjectType))
            {
                return;
            }

            // This is dependent on the fact that string comparison is an equality comparison on the reference,
            // not the value. This is confirmed to work as intended
            if (modelObjectType == stringType)
            {
                // The whole string becomes one input named after the member that held it.
                AddToInputList(objectName, (string)modelObject, inputList, objectGraphPath);
                return;
            }

            if (modelObjectType == charArrType)
            {
                if (shouldAddCharArrayResults == false)
                {
                    return;
                }
                AddCharArrayToInputList(objectName, (char[])modelObject, inputList, objectGraphPath);
                return;
            }
            // Only exact List<string> matches; a subclass falls through to the generic collection
            // branch.
            if (modelObjectType == stringListType)
            {
                var stringList = (List<string>)modelObject;

                AddStringList(objectName, stringList, inputList, objectGraphPath);
                return;
            }

            if (modelObjectType == stringArrType)
            {
                AddStringArr(objectName, modelObject, inputList, objectGraphPath);
                return;
            }

            // Elements of object[] are traced with their runtime types, after nulls and ignored
            // types are filtered out.
            if (modelObjectType == objectArrType)
            {
                AddObjectArr(objectName, modelObject, inputList, currentDepth, objectGraphPath);
                return;
            }

            if (modelObjectType == kvpType)
            {
                var kvp = (KeyValuePair<string, string>)modelObject;
                // The key is recorded under the containing name and the value under the key, e.g.
                // member "pair" holding ("q", "abc") yields pair=q and q=abc.
                AddToInputList(objectName, kvp.Key, inputList, objectGraphPath);
                AddToInputList(kvp.Key, kvp.Value, inputList, objectGraphPath);
                return;
            }

            // Determine what type of object it is
            if (modelObjectType.IsArray)
            {
                // Reference-type arrays such as Person[] cast to object[] through array
                // covariance; value-type arrays such as int[] fail that cast and are silently
                // ignored.
                AddArrayOfObjects(objectName, modelObject, modelObjectType, inputList, currentDepth, objectGraphPath);
                return;
            }

            // Non-generic classes and structs, including non-generic collections, are walked
            // member by member.
            if (!modelObjectType.IsGenericType)
            {
                AddObject(modelObject, modelObjectType, inputList, currentDepth, objectGraphPath);
                return;
            }

            // Generic types that are not ICollection, such as Nullable<T> or lazy IEnumerable
            // sequences, produce no inputs.
            var enumerableObject = modelObject as ICollection;
            if (enumerableObject != null)
            {
                // We need to parse this separately because the objects are different types
                AddEnumerableObject(objectName, enumerableObject, modelObjectType, inputList, currentDepth, objectGraphPath);
            }
        }

        /// <summary>
        /// value may be null when it comes from a string list or array element; it is added as is.
        /// </summary>
        private static void AddToInputList(string name, string value, List<BodyParsingInput> inputList, string objectGraphPath)
        {
            // We consider it a key/value value type because this string has been identified as a path
            var input = new BodyParsingInput(BodyParsingInputType.String, name, objectGraphPath);
            input.Value = value;
            // A top-level string, traced with an empty name, ends up named "input".
            if (string.IsNullOrEmpty(input.Name))
            {
                input.Name = "input";
            }

            inputList.Add(input);
        }

        private static void AddCharArrayToInputList(string name, char[] charArray, List<BodyParsingInput> inputList, string objectGraphPath)
        {
            // The char array is stored by reference rather than turned into a string, so later
            // changes to the array are visible through the input.
            var input = new BodyParsingInput(BodyParsingInputType.CharArray, name, objectGraphPath);
            input.CharArray = charArray;
            inputList.Add(input);
        }

        private void AddObjectArr(string name, object modelObject, List<BodyParsingInput> inputList, int currentDepth, string objectGraphPath)
        {
            var objects = modelObject as object[];
            if (objects == null) return;
            foreach (var obj in objects)
            {
                // A null element or an ignored element type is skipped before recursing.
                if (obj == null) continue;
                var objType = obj.GetType();
                if (!ShouldTypeBeAnalyzed(objType)) continue;
                TraceTypeProperties(name, obj, objType, currentDepth, inputList, objectGraphPath);
            }
        }

        private static void AddStringList(string name, object modelObject, List<BodyParsingInput> inputList, string objectGraphPath)
        {
            var stringList = modelObject as List<string>;
            if (stringList == null) return;
            for (var i = 0; i < stringList.Count; i++)
            {
                AddToInputList(name, stringList[i], inputList, objectGraphPath);
            }
        }

        private static void AddStringArr(string name, object modelObject, List<BodyParsingInput> inputList, string objectGraphPath)
        {
            var stringArray = modelObject as string[];
            if (stringArray == null) return;
            for (var i = 0; i < stringArray.Length; i++)
            {
                AddToInputList(name, stringArray[i], inputList, objectGraphPath);
            }
        }

        private void AddArrayOfObjects(string name, object modelObject, Type modelType, List<BodyParsingInput> inputList, int currentDepth, string objectGraphPath)
        {
            var objects = modelObject as object[];
            if (objects == null) return;
            for (var i = 0; i < objects.Length; i++)
            {
                // The declared element type is passed, so for a derived element only the members
                // of the declared type are read by AddObject.
                TraceTypeProperties(name, objects[i], modelType.GetElementType(), currentDepth, inputList, objectGraphPath);
            }
        }

        /// <summary>
        /// Adds every object inside of an enumerable type.
        /// </summary>
        private void AddEnumerableObject(string name, ICollection modelObject, Type modelObjectType, List<BodyParsingInput> inputList, int currentDepth, string objectGraphPath)
        {
            if (modelObject == null)
            {
                return;
            }

            // One argument covers List<T>, HashSet<T> and similar; two-argument collections are
            // handled only when they are exactly Dictionary<,>, so e.g. SortedDictionary<,> yields
            // nothing.
            var genericArgTypes = modelObjectType.GetGenericArguments();

            // Add stuff from the enumerable here
            // For the Generic list, just turn around and call TraceTypeProperties
            if (genericArgTypes.Length == 1)
            {
                var desiredEnumerableArgType = genericArgTypes[0];
                foreach (var item in (IEnumerable)modelObject)
                {
                    // Keeping this as default case if null key
                    if (item == null)
                    {
                        continue;
                    }

                    // An element type of object means the declared type says nothing, so the
                    // item's runtime type is used; otherwise the declared type wins.
                    var actualModelSubObjectType = desiredEnumerableArgType == objectType ? item.GetType() : desiredEnumerableArgType;

                    TraceTypeProperties(name, item, actualModelSubObjectType, currentDepth, inputList, objectGraphPath);
                }

                return;
            }

            //We have to deal with the key value properties HERE
            if (genericArgTypes.Length == 2 && modelObjectType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var desiredKeyArgType = genericArgTypes[0];
                var isKeyGeneric = desiredKeyArgType == objectType;
                // The key is walked if declared as object or if its type passes the filter;
                // Dictionary<int, string> therefore skips its int keys but walks the values.
                var shouldAnalyzeKey = isKeyGeneric || ShouldTypeBeAnalyzed(desiredKeyArgType);

                var desiredValueArgType = genericArgTypes[1];
                var isValueGeneric = desiredValueArgType == objectType;
                var shouldAnalyzeValue = isValueGeneric || ShouldTypeBeAnalyzed(desiredValueArgType);

                var castedDictionary = (IDictionary)modelObject;
                foreach (DictionaryEntry item in castedDictionary)
                {
                    if (shouldAnalyzeKey)
                    {
                        // Dictionary keys cannot be null, so item.Key.GetType() needs no null
                        // check, unlike the value below.
                        var keyModelObjectType = isKeyGeneric ? item.Key.GetType() : desiredKeyArgType;

                        TraceTypeProperties(name, item.Key, keyModelObjectType, currentDepth, inputList, objectGraphPath);
                    }

                    // Values may be null, and GetType on a null value would throw, hence the extra
                    // check.
                    if (shouldAnalyzeValue && item.Value != null)
                    {
                        var valueModelObjectType = isValueGeneric ? item.Value.GetType() : desiredValueArgType;

                        TraceTypeProperties(name, item.Value, valueModelObjectType, currentDepth, inputList, objectGraphPath);
                    }
                }
            }
        }

        /// <summary>
        /// Uses type reflection to get the values of every property.
        /// </summary>
        private void AddObject(object modelObject, Type modelObjectType, List<BodyParsingInput> inputList, int currentDepth, string objectGraphPath)
        {
            // Member lists come from a shared cache keyed with the type and graph path; null means
            // there is nothing to inspect.
            var propAndFieldInfo = PropAndFieldInfoCache.GetPropAndFieldInfoForType(objectGraphPath, modelObjectType);

            if (propAndFieldInfo == null)
            {
                return;
            }

            // If we don't have any properties, we shouldn't do anything
            var properties = propAndFieldInfo.Properties;
            if (properties != null && properties.Count > 0)
            {
                for (var i = 0; i < properties.Count; i++)
                {
                    object val = null;
                    var property = properties[i];
                    try
                    {
                        // A throwing getter or an indexer is logged and leaves val null, so that
                        // member is skipped; other exception types propagate to the caller.
                        val = property.GetValue(modelObject, null);
                    }
                    catch (TargetInvocationException tie)
                    {
                        Logging.LogVerbose(() => $"Error reflecting property '{property.Name}' for type:'{modelObjectType.Name}': Error:{tie}. Inner:{tie?.InnerException}");
                    }
                    catch (TargetParameterCountException tpce)
                    {
                        Logging.LogVerbose(() => $"Error reflecting property '{property.Name}' for type:'{modelObjectType.Name}': Error:{tpce}");
                    }

                    if (val == null) continue;
                    // Each child carries the property's own ObjectGraphPath rather than the
                    // parent's.
                    TraceTypeProperties(property.Name, val, property.PropertyType, currentDepth, inputList, property.ObjectGraphPath);
                }
            }
            var fieldInfo = propAndFieldInfo.Fields;
            if (fieldInfo != null && fieldInfo.Count > 0)
            {
                for (var i = 0; i < fieldInfo.Count; i++)
                {
                    var field = fieldInfo[i];
                    // Fields are read the same way as properties but without a try block, and get
                    // their own names and paths as well.
                    var val = field.GetValue(modelObject);
                    if (val == null) continue;
                    TraceTypeProperties(field.Name, val, field.FieldType, currentDepth, inputList, field.ObjectGraphPath);
                }
            }
        }
    }
}
