/*
 * Extracts string content from Newtonsoft JSON token trees using reflection, with no compile-time
 * reference to the library. ProcessJsonToken filters the model object by runtime type name.
 * InitializeReflection then binds the token types, their property getters and the Children method
 * from that object's own assembly into shared static fields. TraverseToken walks the tree
 * recursively and adds a BodyParsingInput for every non-empty property name and every non-empty
 * string value. Binding happens once per process, or again after Reset. A failed attempt is
 * remembered, so later calls skip the walk.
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
        private static readonly ILogger Logger = NLogManager.CreateLogger("JTokenReflection");
        private const string NewtonsoftAssemblyName = "Newtonsoft.Json";
        private const string JTokenName = "Newtonsoft.Json.Linq.JToken";
        private const string JContainerName = "Newtonsoft.Json.Linq.JContainer";
        private const string JObjectName = "Newtonsoft.Json.Linq.JObject";
        private const string JArrayName = "Newtonsoft.Json.Linq.JArray";
        private const string JPropertyName = "Newtonsoft.Json.Linq.JProperty";
        private const string JValueName = "Newtonsoft.Json.Linq.JValue";

        /// <summary>
        /// Matched against the exact runtime type name, so a lone JValue or JProperty passed as the
        /// model object is not handled and ProcessJsonToken returns false.
        /// </summary>
        private static readonly string[] JTokenNames = {JTokenName, JContainerName, JObjectName, JArrayName};

        // https://csharpindepth.com/articles/singleton
        private static readonly object _initializationLock = new object();

        /// <summary>
        /// Read outside the lock by the fast paths of InitializeReflection. Being volatile, a
        /// thread that sees _isInitialized true also sees the reflection fields written before it
        /// was set.
        /// </summary>
        private static volatile bool _isInitialized;
        private static volatile bool _initializationFailed;
        /// <summary>
        /// Filled once by InitializeReflection from the first model object's assembly and shared by
        /// all threads. TraverseToken compares runtime types against these by reference.
        /// </summary>
        private static Type _jTokenType;
        private static Type _jObjectType;
        private static Type _jArrayType;
        private static Type _jPropertyType;
        private static Type _jValueType;
        private static PropertyInfo _jPropertyName;
        private static PropertyInfo _jPropertyValue;
        private static PropertyInfo _jValueValue;
        private static MethodInfo _jTokenChildren;

        public static bool ProcessJsonToken(object modelObject, List<BodyParsingInput> result, bool assessEnabled)
        {
            // Returning false leaves the object to other handling. Any of the four container type
            // names passes on to initialization.
            if (result == null || modelObject == null || !JTokenNames.Contains(modelObject.GetType().FullName)) return false;
            // Still returns true after a failed initialization: the object counts as handled,
            // although nothing is added to result.
            if (!InitializeReflection(modelObject)) return true;

            // Without assessment no path is tracked, and every recorded input gets a null path
            // string.
            Stack<string> objectGraph = assessEnabled ? new Stack<string>() : null;
            TraverseToken(modelObject, result, objectGraph);

            Logger.Debug(() => $"ProcessJsonToken executed returning the input count: {result.Count}");
            return true;
        }
        
        /// <summary>
        /// Assumes the object is one of the JToken types and loads the Newtonsoft JToken types by reflection once.
        /// </summary>
        /// <returns>true if the Newtonsoft JToken types were loaded</returns>
        public static bool InitializeReflection(object modelObject)
        {
            // Don't try to reinitialize if it failed
            if (_initializationFailed)
            {
                return false;
            }
            
            // This check leads to better performance in the non-initialization case
            if (_isInitialized)
            {
                return true;
            }
            if (modelObject == null)
            {
                return false;
            }

            // Double-checked locking: both flags are read again under the lock because another
            // thread may have finished, or failed, while this one waited.
            lock (_initializationLock)
            {
                // This condition ensures only one thread will do initialization, the rest will waste a
                // bit of time waiting but will not repeat the work
                if (_isInitialized)
                {
                    return true;
                }
                // Don't try to reinitialize if it failed
                if (_initializationFailed)
                {
                    return false;
                }

                try
                {

                    // Types are resolved from the assembly the model object came from, so the
                    // bound types are the exact runtime types of its tokens.
                    Assembly assembly = modelObject.GetType().Assembly;

                    if (assembly.GetName().Name == NewtonsoftAssemblyName)
                    {
                        _jTokenType = assembly.GetType(JTokenName);
                        _jObjectType = assembly.GetType(JObjectName);
                        _jArrayType = assembly.GetType(JArrayName);
                        _jPropertyType = assembly.GetType(JPropertyName);
                        _jValueType = assembly.GetType(JValueName);

                        _jPropertyName = _jPropertyType.GetProperty("Name");
                        _jPropertyValue = _jPropertyType.GetProperty("Value");
                        _jValueValue = _jValueType.GetProperty("Value");

                        var jTokenMethods = _jTokenType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
                        // The argument taking overload of Children seems to not get bound properly, so get the non-generic one
                        _jTokenChildren =
                            jTokenMethods.Where(mi => mi.Name == "Children").Where(mi => !mi.IsGenericMethod)
                                .FirstOrDefault();

                        // Assembly.GetType, GetProperty and FirstOrDefault yield null rather than
                        // throw when a name is missing, so all nine lookups are checked together.
                        if (_jTokenType != null
                            && _jObjectType != null
                            && _jArrayType != null
                            && _jPropertyType != null
                            && _jValueType != null
                            && _jPropertyName != null
                            && _jPropertyValue != null
                            && _jValueValue != null
                            && _jTokenChildren != null)
                        {
                            Logger.Debug(() => "Successfully loaded Newtonsoft JToken types for reflection.");

                            _initializationFailed = false;
                            _isInitialized = true;
                            return true;
                        }

                        Logger.Error(
                            "JsonTypeReflection initialization failed to get JToken types from assembly: {0} and supplied modelObject: {1}.",
                            assembly.FullName, modelObject.GetType());
                    }
                    else
                    {
                        Logger.Error(
                            "JsonTypeReflection initialization failed to match {0} for assembly: {1} and supplied modelObject: {2}.",
                            NewtonsoftAssemblyName, assembly.FullName, modelObject.GetType().ToString());
                    }

                }
                catch (AmbiguousMatchException e)
                {
                    Logger.Error(e, "Error reflecting over JToken types.");
                }
            }

            // Reached by every path that did not return true, including a caught
            // AmbiguousMatchException. The failure flag makes later calls return false at once
            // until Reset. Other exception types propagate without setting it.
            Logger.Error(
                "Error during JsonTypeReflection.InitializeReflection. Deserialization will not occur, but requests will still support dataflow.");

            _initializationFailed = true;
            return false;
        }

        /// <summary>
        /// Resets the static fields.  Useful for testing, but not for runtime scenarios.
        /// </summary>
        public static void Reset()
        {
            // Clearing both flags makes the next InitializeReflection call bind the types again
            // from whatever object it receives.
            _isInitialized = false;
            _initializationFailed = false;
            _jTokenType = null;
            _jObjectType = null;
            _jArrayType = null;
            _jPropertyType = null;
            _jValueType = null;
            _jValueValue = null;
            _jPropertyValue = null;
            _jPropertyName = null;
            _jTokenChildren = null;
        }


        /// <summary>
        /// Walks one token recursively, passing depth and the shared path stack down. Example with
        /// assessment on, {"a":"x"}: the root JObject enters at depth 0 and pushes "JObject". The
        /// property at depth 1 records "a" with path "JObject", then pushes "a", and the value at
        /// depth 2 records "x" with path "JObject/a".
        /// </summary>
        private static void TraverseToken(object token, List<BodyParsingInput> result, Stack<string> objectGraph, int depth = 0)
        {
            // stop descending past the maximum depth
            if (depth >= 10)
                return;
            if(token == null)
                return;
            // Each object, array or property level uses one unit. A string under five nested
            // objects (root included) arrives at depth 10 and is dropped, while its property name
            // at depth 9 is still recorded.
            depth++;

            if (IsJProperty(token))
            {
                string jPropertyName = GetJPropertyName(token);
                // Every non-empty property name is recorded. Its value is traversed either way.
                if (!string.IsNullOrEmpty(jPropertyName))
                {
                    // A Stack enumerates top first, so Reverse gives the path from the root down
                    // to this token.
                    string objectGraphString = objectGraph != null ? string.Join("/", objectGraph.Reverse().ToArray()) : null;
                    BodyParsingInput b = new BodyParsingInput(
                        BodyParsingInputType.String,
                        "Property",
                        objectGraphString);
                    
                    b.Value = jPropertyName;
                    result.Add(b);
                }
                // Pushed even when the name is empty or null, so the Pop below always removes
                // exactly this entry.
                objectGraph?.Push(jPropertyName);
                TraverseToken(GetJPropertyValue(token), result, objectGraph, depth);
                objectGraph?.Pop();
            }
            else if (IsJValue(token))
            {
                 // Only non-empty strings are recorded. Numbers, booleans and JSON nulls fail the
                 // pattern match and are skipped.
                 if (GetJValueValue(token) is string jValueValue && !string.IsNullOrEmpty(jValueValue))
                {
                    string objectGraphString = objectGraph != null ? string.Join("/", objectGraph.Reverse().ToArray()) : null;
                    BodyParsingInput b = new BodyParsingInput(
                        BodyParsingInputType.String,
                        "Value",
                        objectGraphString);
                    b.Value = jValueValue;
                        
                    result.Add(b);
                }
            }
            else if (IsJArray(token))
            {
                // Every element gets its own "JArray" push and pop, so array positions do not
                // appear in the path.
                foreach (object subToken in GetChildren(token))
                {
                    objectGraph?.Push("JArray");
                    TraverseToken(subToken, result, objectGraph, depth);
                    objectGraph?.Pop();
                }
            }
            else if (IsJObject(token))
            {
                foreach (object subToken in GetChildren(token))
                {
                    objectGraph?.Push("JObject");
                    TraverseToken(subToken, result, objectGraph, depth);
                    objectGraph?.Pop();
                }
            }
            else
            {
                Logger.Debug(() => $"Unexpected JToken type: {token.GetType()}");
            }
        }

        
        /// <summary>
        /// Exact type comparison: subclasses, or the same types loaded from another copy of the
        /// assembly, fall to the unexpected-type branch.
        /// </summary>
        private static bool IsJProperty(object token) => token.GetType() == _jPropertyType;
        private static bool IsJValue(object token) => token.GetType() == _jValueType;
        private static bool IsJArray(object token) => token.GetType() == _jArrayType;
        private static bool IsJObject(object token) => token.GetType() == _jObjectType;

        private static string GetJPropertyName(object jProperty) => _jPropertyName?.GetValue(jProperty) as string;
        private static object GetJPropertyValue(object jProperty) => _jPropertyValue?.GetValue(jProperty);
        private static object GetJValueValue(object jValue) => _jValueValue?.GetValue(jValue);
        /// <summary>
        /// Invokes the parameterless, non-generic Children overload chosen during initialization.
        /// </summary>
        private static IEnumerable GetChildren(object jToken) => _jTokenChildren?.Invoke(jToken, null) as IEnumerable;
    }
}
