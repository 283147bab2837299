/*
 * Walks a Newtonsoft.Json token tree through reflection only and turns its property names and
 * string values into BodyParsingInput entries. ProcessJsonToken accepts only a root whose exact
 * type name is in the supported list, then calls InitializeReflection. That call resolves the
 * token types and accessors once from the object's own assembly and caches them in static fields
 * shared by every caller. ProcessJsonNode then recurses through objects, arrays, properties and
 * values. When paths are wanted, a shared stack tracks the current path and is pushed and popped
 * around each child. Reset clears the cache so the next call reflects again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Sensors.BodyParsing
{
    public static class JTokenReflection
    {
        /// <summary>
        /// Set once inside the lock and read without it; reflectionEnabled is written last on
        /// success, so a reader that sees true also sees the cached types and members.
        /// </summary>
        private static volatile bool reflectionEnabled;
        private static volatile bool reflectionFailed;
        private static Type JTokenType;
        private static Type JObjectType;
        private static Type JArrayType;
        private static Type JPropertyType;
        private static Type JValueType;
        private static PropertyInfo JPropertyNameProperty;
        private static PropertyInfo JPropertyValueProperty;
        private static PropertyInfo JValueValueProperty;
        private static MethodInfo JContainerChildrenMethod;
        /// <summary>
        /// Compared with the simple name of the model object's own assembly, so the types are taken
        /// from whichever loaded copy of the library the first object came from.
        /// </summary>
        private const string JTokenAssemblyName = "Newtonsoft.Json";
        const string JTokenTypeName = "Newtonsoft.Json.Linq.JToken";
        const string JContainerTypeName = "Newtonsoft.Json.Linq.JContainer";
        const string JObjectTypeName = "Newtonsoft.Json.Linq.JObject";
        const string JArrayTypeName = "Newtonsoft.Json.Linq.JArray";
        const string JPropertyTypeName = "Newtonsoft.Json.Linq.JProperty";
        const string JValueTypeName = "Newtonsoft.Json.Linq.JValue";
        /// <summary>
        /// Every JObject, JArray and JProperty node uses one level. Props of the fifth nested
        /// object sit at depth 9 and are recorded, but their values at depth 10 are dropped.
        /// </summary>
        private const int MaxNodeDepth = 10;
        /// <summary>
        /// Matched against the exact runtime FullName, so a JProperty or JValue passed as the root
        /// is not accepted and the method returns false.
        /// </summary>
        static string[] modelTypesNamesSupported = new string[] { JTokenTypeName, JContainerTypeName, JObjectTypeName, JArrayTypeName };

        private static readonly object _ = new object();

        /// <summary>
        /// Returns true when the object is a supported token, even if nothing could be parsed. It
        /// returns false for a null list, a null object or any other type, which lets callers try
        /// other handling.
        /// </summary>
        public static bool ProcessJsonToken(
            object modelObject,
            List<BodyParsingInput> result,
            bool assessEnabled)
        {
            List<BodyParsingInput> modelBodyParsingResults = result;

            if (modelBodyParsingResults == null)
            {
                return false;
            }

            switch (modelObject)
            {
                case null:
                    return false;
            }

            if (modelTypesNamesSupported.Contains(modelObject.GetType().FullName))
            {
                if (!InitializeReflection(modelObject))
                {
                    // Reflection is unavailable, but the object is still a token, so it is
                    // reported as handled and no inputs are added.
                    return true;
                }

                // With assess disabled no path is built, and every input is created with a null
                // path.
                var propertyNameBuilder = assessEnabled ? new Stack<string>() : null;
                ProcessJsonNode(modelObject, modelBodyParsingResults, propertyNameBuilder);

                Logging.LogDebug(() => $"ProcessJsonToken executed returning the input count: {modelBodyParsingResults.Count}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the cached outcome straight away once reflection has succeeded or failed.
        /// Otherwise it resolves the members under the lock from the assembly of the object passed
        /// in.
        /// </summary>
        public static bool InitializeReflection(object modelObject)
        {
            if (reflectionEnabled)
            {
                return true;
            }
            if (reflectionFailed)
            {
                return false;
            }

            switch (modelObject)
            {
                case null:
                    return false;
            }

            // The flags are checked again inside the lock because another thread may have finished
            // initialising while this one waited.
            lock (_)
            {
                if (reflectionEnabled)
                {
                    return true;
                }
                if (reflectionFailed)
                {
                    return false;
                }

                try
                {
                    // We can't actually take a perf hit to reference the JSON.NET dll from each app. So,
                    // we use reflection to load the Json token type and from that, the JObject/JArray/JProperty.
                    // Performance is drastically improved with the type statically cached.

                    Assembly jsonDotNetAssembly = modelObject.GetType().Assembly;
                    switch (jsonDotNetAssembly.GetName().Name)
                    {
                        case JTokenAssemblyName:

                            JTokenType = jsonDotNetAssembly.GetType(JTokenTypeName);

                            JObjectType = jsonDotNetAssembly.GetType(JObjectTypeName);

                            JArrayType = jsonDotNetAssembly.GetType(JArrayTypeName);

                            JPropertyType = jsonDotNetAssembly.GetType(JPropertyTypeName);

                            JValueType = jsonDotNetAssembly.GetType(JValueTypeName);


                            JPropertyNameProperty = JPropertyType.GetProperty("Name");

                            JPropertyValueProperty = JPropertyType.GetProperty("Value");

                            JValueValueProperty = JValueType.GetProperty("Value");

                            var methods = JTokenType.GetMethods(BindingFlags.Public | BindingFlags.Instance);

                            // The filter on IsGenericMethod keeps the parameterless Children() and
                            // leaves out the generic Children<T>() overload, which would otherwise
                            // match by name.
                            JContainerChildrenMethod = methods.Where(m => m.Name == "Children").Where(m => !m.IsGenericMethod)
                                .FirstOrDefault();

                            // Each lookup returns null rather than throwing when a name is not
                            // found. Success is declared only if all nine members were resolved.
                            if ((JTokenType != null) &&
                                (JObjectType != null) &&
                                (JArrayType != null) &&
                                (JPropertyType != null) &&
                                (JValueType != null) &&
                                (JPropertyNameProperty != null) &&
                                (JPropertyValueProperty != null) &&
                                (JValueValueProperty != null) &&
                                (JContainerChildrenMethod != null))
                            {
                                Logging.LogDebug(() => $"Successfully loaded Newtonsoft JToken types for reflection.");
                                reflectionFailed = false;
                                reflectionEnabled = true;
                                return true;
                            }

                            Logging.LogError("JsonTypeReflection initialization failed to get JToken types from assembly: {0} and supplied modelObject: {1}.", jsonDotNetAssembly.FullName, modelObject.GetType());

                            break;
                        default:
                            Logging.LogError("JsonTypeReflection initialization failed to match {0} for assembly: {1} and supplied modelObject: {2}.", JTokenAssemblyName, jsonDotNetAssembly.FullName, modelObject.GetType().ToString());
                            break;
                    }
                }
                catch (AmbiguousMatchException ame)
                {
                    Logging.LogError("Error reflecting over JToken types: {0}", ame);
                }
            }
            // Reached by every path that does not return inside the lock. The failure is sticky:
            // later calls return false at once until Reset is called.
            Logging.LogError("Error during JsonTypeReflection.InitializeReflection. Deserialization will not occur, but requests will still support dataflow.");
            reflectionFailed = true;
            return false;

        }

        /// <summary>
        /// Clears both flags and every cached member without taking the lock, so the next
        /// InitializeReflection call resolves everything again.
        /// </summary>
        public static void Reset()
        {
            reflectionEnabled = false;
            reflectionFailed = false;
            JTokenType = null;
            JObjectType = null;
            JArrayType = null;
            JPropertyType = null;
            JValueType = null;
            JPropertyNameProperty = null;
            JPropertyValueProperty = null;
            JValueValueProperty = null;
            JContainerChildrenMethod = null;
        }

        /// <summary>
        /// Handles one node and recurses into its children, appending inputs to result in document
        /// order. The stack, when present, holds the path segments from the root down to this node.
        /// </summary>
        private static void ProcessJsonNode(object node, List<BodyParsingInput> result, Stack<string> propertyNameBuilder, int depth = 0)
        {
            if (depth >= MaxNodeDepth)
            {
                return;
            }

            switch (node)
            {
                case null:
                    return;
            }

            // Incremented once here, so all children of this node are passed the same depth.
            depth++;

            /************************** NODE FOR JSON VALUE *******************************/

            // This node denotes the end of a path. NOTE: this node is NOT an object or
            // array.
            // Value is accessible by handling JPropertyType.
            if (IsJPropertyType(node))
            {
                // Null when the Name value is not a string. A null name adds no input, but it is
                // still pushed, and string.Join renders it as an empty segment.
                string propertyName = GetPropertyNameFromObject(node);

                // Every non-empty name is recorded as a Property input; the name is pushed on the
                // path below either way.
                if (!string.IsNullOrEmpty(propertyName))
                {
                    // get the property name with parent prepended
                    var parentPropertyNameWithProperty = propertyNameBuilder != null ? string.Join("/", propertyNameBuilder.Reverse().ToArray()) : null;

                    // add the leaf and then join to get the property name
                    var bodyInput = new BodyParsingInput(BodyParsingInputType.String, "Property",
                        parentPropertyNameWithProperty);

                    bodyInput.Value = propertyName;
                    result.Add(bodyInput);
                }

                // Since this is JProperty object having name and value, add the name to the builder
                propertyNameBuilder?.Push(propertyName);

                var propertyValue = GetJPropertyValueFromObject(node);
                // For {"a":{"b":"x"}} the entries are Property "a" at path JObject, then Property
                // "b" at JObject/a/JObject, then Value "x" at JObject/a/JObject/b.
                ProcessJsonNode(propertyValue, result, propertyNameBuilder, depth);

                // Once the whole JProperty object (subtree) has been processed
                //maintain the same stack strand, even if we reached the end of
                //one value leaf. Remove the current leaf in the JProperty object.
                propertyNameBuilder?.Pop();
                return;
            }

            if (IsJValueType(node))
            {
                // this is the value part of the JProperty.
                // The last path had the name and this has the value
                switch (GetValueFromObject(node))
                {
                    // Only non-empty strings are recorded. Numbers, booleans, nulls and empty
                    // strings produce no input.
                    case string valueString when !string.IsNullOrEmpty(valueString):

                        // get the property name with parent prepended
                        var valueWithParentPropertyName = propertyNameBuilder != null ? string.Join("/", propertyNameBuilder.Reverse().ToArray()) : null;
                        // add the leaf and then join to get the property name
                        var bodyInput = new BodyParsingInput(BodyParsingInputType.String, "Value",
                                                              valueWithParentPropertyName);

                        bodyInput.Value = valueString;

                        result.Add(bodyInput);
                        break;
                }
                return;
            }
            /************************** NODE FOR JSON ARRAY or JSONOBJECT SAME CODE*******************************/
            if (IsJArrayType(node))
            {
                foreach (var item in GetChildren(node))
                {
                    // Each element gets the type name JArray as its segment, not its index, so all
                    // elements of one array share the same path.
                    propertyNameBuilder?.Push(JArrayType.Name);

                    // Parse the json array instance.
                    ProcessJsonNode(item, result, propertyNameBuilder, depth);

                    propertyNameBuilder?.Pop();
                }
                return;
            }

            if (IsJObjectType(node))
            {
                foreach (var item in GetChildren(node))
                {
                    // The children of an object are its JProperty nodes, so the path alternates
                    // between the segment JObject and the property name.
                    propertyNameBuilder?.Push(JObjectType.Name);

                    // Parse the json object instance.
                    ProcessJsonNode(item, result, propertyNameBuilder, depth);

                    propertyNameBuilder?.Pop();
                }
                return;
            }

            // Reached by token kinds other than the four cached types, and by types derived from
            // them, since the checks below compare exact types.
            Logging.LogDebug(() => $"Unexpected JToken type: {node.GetType()}");
        }
        /// <summary>
        /// Compare by exact runtime type against the cached types, so these checks are only
        /// meaningful once InitializeReflection has succeeded.
        /// </summary>
        private static bool IsJPropertyType(object x) => x.GetType() == JPropertyType;
        private static bool IsJValueType(object x) => x.GetType() == JValueType;
        private static bool IsJArrayType(object x) => x.GetType() == JArrayType;
        private static bool IsJObjectType(object x) => x.GetType() == JObjectType;
        private static string GetPropertyNameFromObject(object x) => JPropertyNameProperty?.GetValue(x, null) as string;
        private static object GetJPropertyValueFromObject(object x) => JPropertyValueProperty?.GetValue(x, null);
        private static object GetValueFromObject(object x) => JValueValueProperty?.GetValue(x, null);
        /// <summary>
        /// Invokes the non-generic Children() and casts the result, so callers can enumerate it
        /// without referencing the library's types.
        /// </summary>
        private static IEnumerable GetChildren(object x) => (IEnumerable)JContainerChildrenMethod?.Invoke(x, null);
    }
}
