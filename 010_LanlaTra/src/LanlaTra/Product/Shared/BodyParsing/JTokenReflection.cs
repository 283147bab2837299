/*
 * Walks a Newtonsoft JSON token tree without a compile-time reference to Newtonsoft, collecting
 * property names and string values as body inputs. ProcessJsonToken accepts only objects whose
 * exact type name is JToken, JContainer, JObject or JArray. It then calls InitializeReflection,
 * which resolves the token types, their Name and Value properties and the non-generic Children
 * method from the object's own assembly and caches them in static fields. TraverseToken recurses
 * through properties, arrays and objects using only those cached members, so initialization must
 * succeed first. The cache is process-wide, and a recorded failure sticks until Reset clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Shared.BodyParsing
{
    /// <summary>
    ///     Extracts user inputs from Newtonsoft JToken objects using reflection.
    /// </summary>
    public static class JTokenReflection
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("JTokenReflection");

        /// <summary>
        /// Compared with the simple name of the incoming token's assembly; any other assembly name
        /// makes initialization fail.
        /// </summary>
        private const string NewtonsoftAssemblyName = "Newtonsoft.Json";
        private const string JTokenName = "Newtonsoft.Json.Linq.JToken";
        private const string JContainerName = "Newtonsoft.Json.Linq.JContainer";
        private const string JObjectName = "Newtonsoft.Json.Linq.JObject";
        private const string JArrayName = "Newtonsoft.Json.Linq.JArray";
        private const string JPropertyName = "Newtonsoft.Json.Linq.JProperty";
        private const string JValueName = "Newtonsoft.Json.Linq.JValue";

        /// <summary>
        /// These are the root types ProcessJsonToken accepts, matched by exact full name, so a bare
        /// JProperty or JValue, or a subclass of any listed type, is not claimed and the method
        /// returns false for it.
        /// </summary>
        private static readonly string[] JTokenNames =
        {
            JTokenName,
            JContainerName,
            JObjectName,
            JArrayName
        };

        /// <summary>
        /// Both flags are volatile so that the unlocked checks at the top of InitializeReflection
        /// see values written inside the lock by another thread.
        /// </summary>
        private static volatile bool _isInitialized = false;
        private static volatile bool _initializationFailed = false;
        private static readonly object _initializationLock = new object();

        /// <summary>
        /// Members resolved by InitializeReflection stay null until it succeeds and again after
        /// Reset; with them null, the type checks in TraverseToken match nothing.
        /// </summary>
        private static Type _jTokenType = null;

        private static Type _jObjectType = null;
        private static Type _jArrayType = null;
        private static Type _jPropertyType = null;
        private static Type _jValueType = null;

        private static PropertyInfo _jPropertyName = null;
        private static PropertyInfo _jPropertyValue = null;
        private static PropertyInfo _jValueValue = null;

        /// <summary>
        /// The public, non-generic instance Children method of JToken; invoking it yields the
        /// direct child tokens as a non-generic IEnumerable.
        /// </summary>
        private static MethodInfo _jTokenChildren = null;

        /// <summary>
        /// Returns false when either argument is null or the object is not an accepted root token
        /// type, and true otherwise, even when reflection setup failed and nothing was added.
        /// Inputs are appended to result after any entries already in it.
        /// </summary>
        public static bool ProcessJsonToken(object modelObject, List<BodyParsingInput> result, bool assessEnabled)
        {
            if (result == null || modelObject == null)
            {
                return false;
            }

            string modelTypeName = modelObject.GetType().FullName;
            if (JTokenNames.Contains(modelTypeName))
            {
                // A failed setup still counts as a recognised token, so true is returned without
                // any traversal.
                if (!InitializeReflection(modelObject)) return true;

                // Only with assessEnabled is an object-graph stack kept; otherwise every result
                // gets a null path.
                if (assessEnabled)
                {
                    // Create a stack to store the object graph path since we're traversing the token.
                    Stack<string> objectGraph = new Stack<string>();
                    TraverseToken(modelObject, result, objectGraph);
                }
                else
                {
                    // Avoid maintaining allocations for an object graph if we're not assessing.
                    TraverseToken(modelObject, result, null);
                }

                Logger.Debug(() => $"ProcessJsonToken executed returning the input count: {result.Count}");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Double-checked setup: after the first call the unlocked flag reads answer at once, and
        /// the second check inside the lock stops two threads that both passed the first from
        /// resolving twice. Types come from the assembly of whichever object arrives first, so that
        /// object decides which assembly is cached.
        /// </summary>
        public static bool InitializeReflection(object modelObject)
        {
            if (_initializationFailed) return false;
            if (_isInitialized) return true;
            // A null object offers no assembly to inspect; this returns false without marking
            // failure, so a later call can still initialize.
            if (modelObject == null) return false;

            lock (_initializationLock)
            {
                if (_isInitialized) return true;
                if (_initializationFailed) return false;

                try
                {
                    Assembly jsonAssembly = modelObject.GetType().Assembly;
                    var isAssemblyMatch = jsonAssembly.GetName().Name == NewtonsoftAssemblyName;
                    if (isAssemblyMatch)
                    {
                        _jTokenType = jsonAssembly.GetType(JTokenName);
                        _jObjectType = jsonAssembly.GetType(JObjectName);
                        _jArrayType = jsonAssembly.GetType(JArrayName);
                        _jPropertyType = jsonAssembly.GetType(JPropertyName);
                        _jValueType = jsonAssembly.GetType(JValueName);

                        _jPropertyName = _jPropertyType.GetProperty("Name");
                        _jPropertyValue = _jPropertyType.GetProperty("Value");
                        _jValueValue = _jValueType.GetProperty("Value");

                        // JToken has both a generic and a non-generic Children, so a lookup by
                        // name alone would be ambiguous; filtering out the generic one keeps the
                        // overload that returns every direct child.
                        var methods = _jTokenType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
                        _jTokenChildren = methods
                            .Where(mi => mi.Name == "Children")
                            .Where(mi => !mi.IsGenericMethod)
                            .FirstOrDefault();

                        // Every member must resolve; if any is missing, the error is logged and
                        // control falls through to the failure marking below.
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
                            Logger.Debug("Successfully loaded Newtonsoft JToken types for reflection.");
                            _initializationFailed = false;
                            _isInitialized = true;
                            return true;
                        }

                        Logger.Error(
                            $"JsonTypeReflection initialization failed to get JToken types from assembly: {jsonAssembly.FullName} and supplied modelObject: {modelObject.GetType()}.");
                    }
                    else
                    {
                        Logger.Error(
                            $"JsonTypeReflection initialization failed to match {NewtonsoftAssemblyName} for assembly: {jsonAssembly.FullName} and supplied modelObject: {modelObject.GetType()}.");
                    }
                }
                catch (AmbiguousMatchException e)
                {
                    // Only AmbiguousMatchException is handled here; after logging, control falls
                    // through to the failure marking below.
                    Logger.Error(e, "Error reflecting over JToken types.");
                }
            }

            // Reached on an assembly mismatch, a missing member or a caught exception; the failed
            // flag makes every later call return false at once until Reset.
            Logger.Error(
                "Error during JsonTypeReflection.InitializeReflection. Deserialization will not occur, but requests will still support dataflow.");
            _initializationFailed = true;
            return false;
        }

        /// <summary>
        /// Clears the cached members and both flags so that the next InitializeReflection call
        /// resolves everything again, even after a recorded failure. It does not take the
        /// initialization lock.
        /// </summary>
        public static void Reset()
        {
            _isInitialized = false;
            _initializationFailed = false;
            _jPropertyName = null;
            _jPropertyValue = null;
            _jValueValue = null;
            _jObjectType = null;
            _jPropertyType = null;
            _jValueType = null;
            _jArrayType = null;
            _jTokenChildren = null;
            _jTokenType = null;
        }

        /// <summary>
        ///     Recursively traverses a JToken and extracts key-value pairs using reflection.
        /// </summary>
        /// <param name="token">The current <c>JToken</c> being traversed</param>
        /// <param name="result">The result list of <c>BodyParsingInput</c></param>
        /// <param name="objectGraph">
        ///     A stack of the current object graph while traversing.  Input as null avoids maintaining a
        ///     stack in production.
        /// </param>
        /// <param name="depth">The depth of the traversal through the object graph.</param>
        private static void TraverseToken(
            object token,
            List<BodyParsingInput> result,
            Stack<string> objectGraph,
            int depth = 0
        )
        {
            // Depth is checked before it is incremented, and the root arrives as 0, so ten levels
            // are visited, from the root at 0 to tokens at 9; anything passed 10 is dropped
            // silently. Properties and values each count as a level.
            if (depth >= 10)
            {
                return;
            }

            if (token == null)
            {
                return;
            }

            depth++; // Increment depth to prevent overly deep lookups.

            if (IsJProperty(token))
            {
                string key = GetJPropertyName(token);
                // Every non-empty name is reported, including names built freshly from the request
                // body.
                if (!string.IsNullOrEmpty(key))
                {
                    // The path is built before the key is pushed, so a property carries its
                    // parent's path, and reversing the top-first stack gives root-first order.
                    // Example: {"a":{"b":"x"}} yields Property a at JObject, Property b at
                    // JObject/a/JObject and Value x at JObject/a/JObject/b.
                    string objectGraphPath = objectGraph != null ? string.Join("/", objectGraph.Reverse().ToArray()) : null;
                    result.Add(new BodyParsingInput(BodyParsingInputType.String, "Property", objectGraphPath)
                    {
                        Value = key
                    });
                }

                // Recursive call to handle the value of the JProperty.
                if (objectGraph != null) objectGraph.Push(key);
                // The value is traversed with this key on the stack. The key is pushed even when
                // null or empty, so the pop below always has a matching push and restores the
                // parent path for sibling properties.
                TraverseToken(
                    GetJPropertyValue(token),
                    result,
                    objectGraph,
                    depth);
                if (objectGraph == null) return;

                objectGraph.Pop();
                return;
            }

            if (IsJValue(token))
            {
                // Only string payloads are reported; numbers, booleans, dates and nulls fail the
                // string cast and, like empty strings, add no input.
                string strValue = GetJValueValue(token) as string;
                if (string.IsNullOrEmpty(strValue)) return;

                string objectGraphPath = objectGraph != null ? string.Join("/", objectGraph.Reverse().ToArray()) : null;
                result.Add(new BodyParsingInput(BodyParsingInputType.String, "Value", objectGraphPath)
                {
                    Value = strValue
                });

                return;
            }

            if (IsJArray(token))
            {
                // Get children of the JArray.
                IEnumerable children = GetChildren(token);
                if (children == null) return;

                // Enumerate through nested JProperty/JValue within the IEnumerable
                foreach (object item in children)
                {
                    // Each element gets its own JArray marker, pushed and then popped, so a path
                    // shows one marker per nesting level rather than one per element.
                    if (objectGraph != null) objectGraph.Push("JArray");
                    TraverseToken(
                        item,
                        result,
                        objectGraph,
                        depth);
                    if (objectGraph != null) objectGraph.Pop();
                }

                return;
            }

            if (IsJObject(token))
            {
                // Get children of the JObject.
                IEnumerable children = GetChildren(token);
                if (children == null) return;

                // Enumerate through nested JProperty/JValue within the IEnumerable
                foreach (object item in children)
                {
                    // Children of a JObject are JProperty tokens handled by the branch above; the
                    // JObject marker wraps each one the same way as for arrays.
                    if (objectGraph != null) objectGraph.Push("JObject");
                    TraverseToken(
                        item,
                        result,
                        objectGraph,
                        depth);
                    if (objectGraph != null) objectGraph.Pop();
                }
                return;
            }

            // If we get here, there's something present in the tree that we haven't seen before.
            Logger.Debug(() => $"Unexpected JToken type: {token.GetType()}");
        }

        /// <summary>
        /// These checks use exact type equality, not assignability, so tokens of derived types fall
        /// through to the unexpected-type log.
        /// </summary>
        private static bool IsJProperty(object token) => token.GetType() == _jPropertyType;
        private static bool IsJValue(object token) => token.GetType() == _jValueType;
        private static bool IsJArray(object token) => token.GetType() == _jArrayType;
        private static bool IsJObject(object token) => token.GetType() == _jObjectType;

        /// <summary>
        /// Each accessor returns null when its cached member has not been resolved; GetChildren
        /// also turns a result that is not IEnumerable into null, which the array and object
        /// branches treat as having no children.
        /// </summary>
        private static string GetJPropertyName(object jProperty) => _jPropertyName?.GetValue(jProperty) as string;
        private static object GetJPropertyValue(object jProperty) => _jPropertyValue?.GetValue(jProperty);
        private static object GetJValueValue(object jValue) => _jValueValue?.GetValue(jValue);
        private static IEnumerable GetChildren(object jToken) => _jTokenChildren?.Invoke(jToken, null) as IEnumerable;
    }
}
