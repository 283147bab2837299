/*
 * Walks a Newtonsoft.Json token tree through reflection alone and records each property name and
 * each non-empty string value as a BodyParsingInput. ProcessJsonToken screens the object's full
 * type name, then calls InitializeReflection. That method resolves the token types, the Name and
 * Value properties and the non-generic Children method once, from the object's own assembly, and
 * stores them in static fields shared by every caller. TraverseToken then recurses through
 * properties, arrays and objects using those cached members, and can track a slash-joined path.
 * Initialization success or failure is sticky until Reset clears the statics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Shared.BodyParsing
{
    /// <summary>
    /// Reflection for Json.Net JToken (including JContainer, JObject, JArray, JProperty, JValue, etc.) without referencing Json.Net types.
    /// </summary>
    public static class JTokenReflection
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(JTokenReflection));

        private const string NewtonsoftAssemblyName = "Newtonsoft.Json";
        private const string JTokenName = "Newtonsoft.Json.Linq.JToken";
        private const string JContainerName = "Newtonsoft.Json.Linq.JContainer";
        private const string JObjectName = "Newtonsoft.Json.Linq.JObject";
        private const string JArrayName = "Newtonsoft.Json.Linq.JArray";
        private const string JPropertyName = "Newtonsoft.Json.Linq.JProperty";
        private const string JValueName = "Newtonsoft.Json.Linq.JValue";
        /// <summary>
        /// Only these four full type names pass the entry check in ProcessJsonToken, so a JProperty
        /// or JValue passed in directly is not in the list and that call returns false.
        /// </summary>
        private static readonly string[] JTokenNames = { JTokenName, JContainerName, JObjectName, JArrayName };

        /// <summary>
        /// Both flags are volatile so the unlocked fast-path reads in InitializeReflection see
        /// writes made under the lock. Once _initializationFailed is set, every later call returns
        /// false without retrying until Reset.
        /// </summary>
        private static volatile bool _isInitialized = false;
        private static volatile bool _initializationFailed = false;
        private static readonly object _initializationLock = new object();

        /// <summary>
        /// Resolved by InitializeReflection from the model's Newtonsoft assembly. The Is* checks
        /// compare exact runtime types against these, so they must be set before TraverseToken
        /// runs.
        /// </summary>
        private static Type _jTokenType;
        private static Type _jObjectType;
        private static Type _jArrayType;
        private static Type _jPropertyType;
        private static Type _jValueType;

        private static PropertyInfo _jPropertyName;
        private static PropertyInfo _jPropertyValue;
        private static PropertyInfo _jValueValue;

        /// <summary>
        /// GetChildren invokes this with no arguments and treats the result as a plain IEnumerable.
        /// </summary>
        private static MethodInfo _jTokenChildren;

        #region Public Methods

        /// <summary>
        /// Given a JToken, get all values from all deserialized elements at any depth of properties list, array, etc.
        /// </summary>
        /// <param name="modelObject">Maybe a Newtonsoft JToken type, if so, then get its properties/children etc recursively.</param>
        /// <param name="result">List of BodyParsingInput to store input mappings for scanning.</param>
        /// <param name="assessEnabled">Whether or not Assess is enabled.</param>
        /// <returns>True if modelObject was a Newtonsoft JToken type (including JContainer, JObject, JArray, JProperty, JValue, etc), in which case result will add BodyParsingInputs. False otherwise.</returns>
        public static bool ProcessJsonToken(object modelObject, List<BodyParsingInput> result, bool assessEnabled)
        {
            if (result == null)
            {
                return false;
            }

            if (modelObject == null)
            {
                return false;
            }

            var typeOfParent = modelObject.GetType().FullName;
            // This is an exact full-name match, so a type that derives from one of these is not
            // recognised here.
            var typeIsJToken = JTokenNames.Contains(typeOfParent);

            if (!typeIsJToken)
            {
                return false;
            }

            var initialized = InitializeReflection(modelObject);
            // Returns true even when reflection could not be set up: the object was a token, but
            // no inputs are added.
            if (!initialized)
            {
                return true;
            }
            
            // The path stack exists only when Assess is enabled. When it is null, every input gets
            // a null path and the push and pop calls in TraverseToken are skipped.
            var objectGraph = assessEnabled ? new Stack<string>() : null;
            TraverseToken(modelObject, result, objectGraph);
            Logger.Debug(() => $"ProcessJsonToken executed returning the input count: {result.Count}");
            
            return true;
        }

        /// <summary>
        /// Reflect over our current environment and set the static fields above used for reflection over body objects.
        /// </summary>
        /// <param name="modelObject">Model Object to check assembly info</param>
        /// <returns>True if successful, false otherwise.</returns>
        public static bool InitializeReflection(object modelObject)
        {
            // The unlocked checks keep the common already-initialized call lock-free. They repeat
            // inside the lock because another thread may finish initializing in between.
            if (_initializationFailed)
            {
                return false;
            }

            if (_isInitialized)
            {
                return true;
            }

            if (modelObject == null)
            {
                return false;
            }

            lock (_initializationLock)
            {
                if (_isInitialized)
                {
                    return true;
                }

                if (_initializationFailed)
                {
                    return false;
                }

                try
                {
                    var assembly = modelObject.GetType().Assembly;

                    // Types are looked up only in the assembly that defined modelObject, so a
                    // token from an assembly with any other simple name counts as a failure.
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

                        var tokenMethods = _jTokenType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
                        // Children also has a generic overload, and filtering out generic methods
                        // picks the one that can be invoked without type arguments.
                        _jTokenChildren = tokenMethods.Where(mi => mi.Name == "Children").Where(mi => !mi.IsGenericMethod).FirstOrDefault();
                        
                        // If any member is missing, the statics already assigned stay in place,
                        // the failure is logged, and control falls through to the sticky failure
                        // below.
                        if (_jTokenType != null &&
                            _jObjectType != null &&
                            _jArrayType != null &&
                            _jPropertyType != null &&
                            _jValueType != null &&
                            _jPropertyName != null &&
                            _jPropertyValue != null &&
                            _jValueValue != null &&
                            _jTokenChildren != null)
                        {
                            Logger.Debug(() => $"Successfully loaded Newtonsoft JToken types for reflection.");
                            _initializationFailed = false;
                            _isInitialized = true;
                            return true;
                        }

                        Logger.Error("JsonTypeReflection initialization failed to get JToken types from assembly: {0} and supplied modelObject: {1}.", assembly.FullName, modelObject.GetType());
                    }
                    else
                    {
                        Logger.Error("JsonTypeReflection initialization failed to match {0} for assembly: {1} and supplied modelObject: {2}.", NewtonsoftAssemblyName, assembly.FullName, modelObject.GetType().ToString());
                    }
                }
                catch (AmbiguousMatchException ex)
                {
                    Logger.Error(ex, "Error reflecting over JToken types.");
                }
            }

            // Reached for a wrong assembly, a missing member or a caught AmbiguousMatchException.
            // Setting the flag makes all later calls return false at once.
            Logger.Error("Error during JsonTypeReflection.InitializeReflection. Deserialization will not occur, but requests will still support dataflow.");
            _initializationFailed = true;
            return false;
        }

        /// <summary>
        /// Only for unit tests
        /// </summary>
        public static void Reset()
        {
            // Clears the flags and every cached member without taking the lock, so the next
            // ProcessJsonToken runs initialization again from scratch.
            _isInitialized = false;
            _initializationFailed = false;
            _jTokenType = null;
            _jObjectType = null;
            _jArrayType = null;
            _jPropertyType = null;
            _jValueType = null;
            _jPropertyName = null;
            _jPropertyValue = null;
            _jValueValue = null;
            _jTokenChildren = null;
        }
        #endregion

        #region Traversal
        private static void TraverseToken(object token, List<BodyParsingInput> result, Stack<string> objectGraph, int depth = 0)
        {
            // Tokens entered at depth 10 or more are ignored, and each level adds one. For
            // {"a":{"b":"x"}}, the root object enters at 0, property a at 1, its object at 2,
            // property b at 3 and value x at 4. Only nesting levels 0 to 9 are processed.
            if (depth >= 10)
            {
                return;
            }

            if (token == null)
            {
                return;
            }

            depth++;

            if (IsJProperty(token))
            {
                string propName = GetJPropertyName(token);
                // Every non-empty property name is reported, including names built freshly from
                // the request body; their values are walked either way.
                if (!string.IsNullOrEmpty(propName))
                {
                    // The stack enumerates top-first, so reversing it gives root-to-leaf order.
                    // For {"a":[{"b":"x"}]}, property b gets the path JObject/a/JArray/JObject and
                    // value x gets JObject/a/JArray/JObject/b. A property's own name is not part
                    // of its path.
                    var current = objectGraph != null ? string.Join("/", objectGraph.ToArray().Reverse()) : null;
                    var input = new BodyParsingInput(
                        BodyParsingInputType.String,
                        "Property",
                        path: current)
                    {
                        Value = propName
                    };

                    result.Add(input);
                }

                // Pushed even when the name is null or empty, so the Pop after the recursive call
                // stays balanced.
                objectGraph?.Push(propName);

                TraverseToken(GetJPropertyValue(token), result, objectGraph, depth);

                objectGraph?.Pop();
            }
            else if (IsJValue(token))
            {
                // The as-cast turns numbers, booleans and other non-string values into null, so
                // only non-empty strings are reported.
                var jValueValue = GetJValueValue(token) as string;

                if (string.IsNullOrEmpty(jValueValue))
                {
                    return;
                }

                var current = objectGraph != null ? string.Join("/", objectGraph.ToArray().Reverse()) : null;
                var input = new BodyParsingInput(
                    BodyParsingInputType.String,
                    "Value",
                    path: current)
                {
                    Value = jValueValue
                };

                result.Add(input);
            }
            else if (IsJArray(token))
            {
                var children = GetChildren(token);

                if (children == null)
                {
                    return;
                }

                foreach (var child in children)
                {
                    // Array elements are marked with the literal segment JArray rather than an
                    // index, so every element shares one path.
                    objectGraph?.Push("JArray");

                    TraverseToken(child, result, objectGraph, depth);

                    objectGraph?.Pop();
                }
            }
            else if (IsJObject(token))
            {
                var children = GetChildren(token);

                if (children == null)
                {
                    return;
                }

                foreach (var child in children)
                {
                    // A JObject's children are JProperty tokens, so the JObject marker comes just
                    // before the property name in their paths.
                    objectGraph?.Push("JObject");

                    TraverseToken(child, result, objectGraph, depth);

                    objectGraph?.Pop();
                }
            }
            else
            {
                // Anything else, including subclasses of the cached types since the checks use
                // exact equality, is only logged at debug level and adds nothing.
                Logger.Debug(() => $"Unexpected JToken type: {token.GetType()}");
            }
        }
        #endregion

        #region IsJTokenX
        private static bool IsJProperty(object token)
        {
            return token.GetType() == _jPropertyType;
        }

        private static bool IsJValue(object token)
        {
            return token.GetType() == _jValueType;
        }

        private static bool IsJArray(object token)
        {
            return token.GetType() == _jArrayType;
        }

        private static bool IsJObject(object token)
        {
            return token.GetType() == _jObjectType;
        }
        #endregion

        #region Reflection wrappers of Json.Net types and properties
        private static string GetJPropertyName(object jProperty)
        {
            // These null-conditional calls return null when reflection is not set up.
            // TraverseToken then treats a null value or child list as nothing to walk and a null
            // name as not reported.
            return _jPropertyName?.GetValue(jProperty, null) as string;
        }

        private static object GetJPropertyValue(object jProperty)
        {
            return _jPropertyValue?.GetValue(jProperty, null);
        }

        private static object GetJValueValue(object jValue)
        {
            return _jValueValue?.GetValue(jValue, null);
        }

        private static IEnumerable GetChildren(object jToken)
        {
            return _jTokenChildren?.Invoke(jToken, null) as IEnumerable;
        }
        #endregion
    }
}
