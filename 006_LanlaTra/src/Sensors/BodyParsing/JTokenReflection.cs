/*
 * Pulls strings out of Newtonsoft.Json LINQ token trees purely through reflection, so no
 * compile-time reference to that library is needed. ProcessJsonToken accepts only objects whose
 * exact type name is in the token list, then calls InitializeReflection. On first use that method
 * loads the token types, the property getters and the Children method from the object's own
 * assembly and caches them in static fields. TraverseToken then walks the tree recursively, adding
 * a BodyParsingInput for each non-empty property name and each string value, optionally tagged
 * with a slash-joined path of the containers above it. Success or failure of initialization is
 * remembered until Reset clears it.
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
    /* 
         This class  assists with evaluating the Newtonsoft.Json.Linq token objects and their properties.

         This class uses Reflection on the supplied Json objects to extract string values and property names from nested JToken types so
         they can be analyzed by input analysis. 
         **This should never try to deserialize a JToken object as that will break the calling webframework.**
     */
    public static class JTokenReflection
    {
        /// <summary>
        /// Both flags are read outside the lock as a fast path, so they are volatile to make a
        /// write from another thread visible; once initialization finishes at most one of them is
        /// true.
        /// </summary>
        private static volatile bool _isInitialized = false;
        private static volatile bool _initializationFailed = false;

        /// <summary>
        /// Loaded from the same assembly as the first token seen, so the exact-type checks below
        /// compare against the very types the incoming objects use.
        /// </summary>
        private static Type _jTokenType = null;
        private static Type _jObjectType = null;
        private static Type _jArrayType = null;
        private static Type _jPropertyType = null;
        private static Type _jValueType = null;

        // Cached reflection elements
        private static PropertyInfo _jPropertyName = null;
        /// <summary>
        /// Getters for JProperty.Name, JProperty.Value and JValue.Value, plus the non-generic
        /// JToken.Children method used to enumerate arrays and objects.
        /// </summary>
        private static PropertyInfo _jPropertyValue = null;
        private static PropertyInfo _jValueValue = null;
        private static MethodInfo _jTokenChildren = null;

        /// <summary>
        /// Full type names accepted at the top level by ProcessJsonToken; a root token whose
        /// runtime type is not listed, such as a bare JValue or JProperty, is returned to the
        /// caller as unrecognized.
        /// </summary>
        private static string[] JTOKEN_NAMES = new string[]
        {
            "Newtonsoft.Json.Linq.JToken",
            "Newtonsoft.Json.Linq.JContainer",
            "Newtonsoft.Json.Linq.JObject",
            "Newtonsoft.Json.Linq.JArray"
        };

        /// <summary>
        /// Guards the double-checked initialization so the static fields are filled by one thread
        /// at a time.
        /// </summary>
        private static readonly object _initializationLock = new object();

        /// <summary>
        /// Compared with the simple name of the incoming object's assembly; any other assembly
        /// marks initialization as failed.
        /// </summary>
        private const string NEWTONSOFT_ASSEMBLY_NAME = "Newtonsoft.Json";
        private const string JTOKEN_NAME = "Newtonsoft.Json.Linq.JToken";
        private const string JCONTAINER_NAME = "Newtonsoft.Json.Linq.JContainer";
        private const string JOBJECT_NAME = "Newtonsoft.Json.Linq.JObject";
        private const string JARRAY_NAME = "Newtonsoft.Json.Linq.JArray";
        private const string JPROPERTY_NAME = "Newtonsoft.Json.Linq.JProperty";
        private const string JVALUE_NAME = "Newtonsoft.Json.Linq.JValue";


        /// <summary>
        /// A true result tells the caller the object was claimed here, whether traversed or
        /// abandoned after a failed initialization; false comes only from a null argument or a type
        /// outside the list. Results are appended to the caller's list.
        /// </summary>
        public static bool ProcessJsonToken(object modelObject, List<BodyParsingInput> result, bool assessEnabled)
        {

            if (result == null || modelObject == null)
            {
                return false;
            }

            var typeName = modelObject.GetType().FullName;

            if (!JTOKEN_NAMES.Contains(typeName))
            {
                return false;
            }

            if (!InitializeReflection(modelObject))
            {
                // when the initialization fails we return true so we don't cause subsequent problems or repetition by 
                // reflecting the object again.
                return true;
            }

            // The path stack exists only in assessment mode; when it is null every result gets a
            // null path and the push and pop calls are skipped.
            var objectGraph = assessEnabled ? new Stack<string>() : null;

            TraverseToken(modelObject, result, objectGraph);

            Logging.LogDebug(() => $"ProcessJsonToken executed returning the input count: {result.Count}");

            return true;



        }

        /// <summary>
        /// Double-checked: the flags are tested once without the lock for speed and again inside
        /// it, since another thread may have finished while this one waited. A null object returns
        /// false without marking failure, so a later call can still succeed.
        /// </summary>
        public static bool InitializeReflection(object modelObject)
        {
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

                    var modelType = modelObject.GetType();
                    var assembly = modelType.Assembly;
                    var assemblyName = assembly.GetName();

                    if (assemblyName.Name == NEWTONSOFT_ASSEMBLY_NAME)
                    {

                        _jTokenType = assembly.GetType(JTOKEN_NAME);
                        _jObjectType = assembly.GetType(JOBJECT_NAME);
                        _jArrayType = assembly.GetType(JARRAY_NAME);
                        _jPropertyType = assembly.GetType(JPROPERTY_NAME);
                        _jValueType = assembly.GetType(JVALUE_NAME);

                        _jPropertyName = _jPropertyType.GetProperty("Name");
                        _jPropertyValue = _jPropertyType.GetProperty("Value");
                        _jValueValue = _jValueType.GetProperty("Value");

                        // JToken also has a generic Children overload; dropping generic methods
                        // leaves the one returning a plain enumerable of tokens, which GetChildren
                        // invokes with no arguments.
                        _jTokenChildren = _jTokenType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                            .Where((mi) => mi.Name == "Children").Where((mi) => !mi.IsGenericMethod).FirstOrDefault();

                        // Sanity checks
                        if (_jTokenType != null && _jObjectType != null && _jArrayType != null
                            && _jPropertyType != null && _jValueType != null
                            && _jPropertyName != null && _jPropertyValue != null && _jValueValue != null
                            && _jTokenChildren != null)
                        {
                            Logging.LogDebug(() => $"Successfully loaded Newtonsoft JToken types for reflection.");
                            _initializationFailed = false;
                            _isInitialized = true;
                            return true;
                        }
                        else
                        {
                            Logging.LogError("JsonTypeReflection initialization failed to get JToken types from assembly: {0} and supplied modelObject: {1}.",
                                assemblyName.FullName, modelType);
                        }
                    }
                    else
                    {
                        Logging.LogError("JsonTypeReflection initialization failed to match {0} for assembly: {1} and supplied modelObject: {2}.",
                            NEWTONSOFT_ASSEMBLY_NAME, assemblyName.FullName, modelType);
                    }
                }
                catch (AmbiguousMatchException ambiguousEx)
                {
                    Logging.LogError("Error reflecting over JToken types: {0}", ambiguousEx);
                }
            }

            // Reached on every path that did not return true (wrong assembly, a missing type or
            // member, an ambiguous match) and makes the failure sticky, so later calls return
            // false at once.
            Logging.LogError($"Error during JsonTypeReflection.InitializeReflection. Deserialization will not occur, " +
                $"but requests will still support dataflow.");
            _initializationFailed = true;
            return false;
        }

        /// <summary>
        /// This is to reset the state of the reflection in tests, 
        /// </summary>
        public static void Reset()
        {
            // Clears both flags and every cached member so the next InitializeReflection call
            // reloads from whatever token it receives; it takes no lock.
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

        /// <summary>
        /// Depth counts calls, not JSON nesting: each property adds a level on top of its
        /// container. Example: a root JObject runs at depth 0, its JProperty at 1 and that
        /// property's JValue at 2; once a call arrives at depth 10 it returns and that branch is
        /// dropped silently.
        /// </summary>
        private static void TraverseToken(object token, List<BodyParsingInput> result, Stack<string> objectGraph, int depth = 0)
        {
            if (depth >= 10)
            {
                return;
            }

            if (token == null)
            {
                return;
            }

            depth += 1;

            if (IsJProperty(token))
            {
                var propertyName = GetJPropertyName(token);
                // Every non-empty property name is reported, including names built freshly from
                // the request body.
                if (!String.IsNullOrEmpty(propertyName))
                {
                    // The stack enumerates newest first, so it is reversed to read root to leaf.
                    // Example: for {"a":{"b":"x"}} the name "b" gets the path "JObject/a/JObject"
                    // and its value "x" gets "JObject/a/JObject/b".
                    var gpath = objectGraph != null ? String.Join("/", objectGraph.Reverse().ToArray()) : null;

                    var parsingInput = new BodyParsingInput(BodyParsingInputType.String, "Property", gpath)
                    {
                        Value = propertyName,
                    };
                    result.Add(parsingInput);
                }

                // Pushed before descending so the value's path ends with this name, and popped
                // afterwards so the next sibling sees the stack unchanged.
                objectGraph?.Push(propertyName);

                TraverseToken(GetJPropertyValue(token), result, objectGraph, depth);

                objectGraph?.Pop();
            }
            else if (IsJValue(token))
            {
                // The as-string cast turns numbers, booleans, dates and null literals into null,
                // so only string literals are reported.
                var value = GetJValueValue(token) as string;

                if (!String.IsNullOrEmpty(value))
                {
                    var gpath = objectGraph != null ? String.Join("/", objectGraph.Reverse().ToArray()) : null;
                    var parsingInput = new BodyParsingInput(BodyParsingInputType.String, "Value", gpath)
                    {
                        Value = value
                    };
                    result.Add(parsingInput);
                }
            }
            else if (IsJArray(token))
            {
                foreach (var item in GetChildren(token))
                {
                    // The marker is pushed and popped around each child rather than once around
                    // the loop, keeping the stack balanced per child.
                    objectGraph?.Push("JArray");

                    TraverseToken(item, result, objectGraph, depth);

                    objectGraph?.Pop();
                }
            }
            else if (IsJObject(token))
            {
                // A JObject's children are its JProperty tokens, which the first branch handles on
                // the next call.
                foreach (var item in GetChildren(token))
                {
                    objectGraph?.Push("JObject");

                    TraverseToken(item, result, objectGraph, depth);

                    objectGraph?.Pop();
                }
            }
            else
            {
                // Matching is by exact runtime type, so any token kind or subclass not named above
                // lands here and contributes nothing.
                Logging.LogDebug(() => $"Unexpected JToken type: {token.GetType()}");
            }

        }




        /// <summary>
        /// Exact Type equality rather than assignability, so a derived token type is not treated as
        /// its base.
        /// </summary>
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

        /// <summary>
        /// The null-conditional returns null instead of throwing when called before initialization
        /// or after Reset.
        /// </summary>
        private static string GetJPropertyName(object jProperty)
        {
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
            // Invokes the non-generic Children with no arguments; the caller enumerates the result
            // directly.
            return (IEnumerable)_jTokenChildren?.Invoke(jToken, null);
        }



    }
}
