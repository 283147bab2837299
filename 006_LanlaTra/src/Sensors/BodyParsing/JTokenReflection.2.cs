using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.BodyParsing
{
	/// <summary>
	/// This class is used to take a JToken as the modelObject, and recursively process it into a BodyParsingInput.
	/// We cannot depend on JSON.NET ourselves as it's a compile-time dependency, so we create type descriptions via reflection.
	/// </summary>
	public static class JTokenReflection
	{
		//
		// This class contains state across multiple types and only initialized once. Although this design is overly coupled
		// to the JToken types over generalized, it is a convenient parsing class for the BodyParsing namespace.
		//

		private const string NEWTONSOFT_ASSEMBLY_NAME = "Newtonsoft.Json";

		/// <summary>
		/// Only these exact runtime type names start a JSON traversal. Subclasses or other token
		/// types return false.
		/// </summary>
		private static string[] JTOKEN_NAMES = new string[]
		{
			"Newtonsoft.Json.Linq.JToken",
			"Newtonsoft.Json.Linq.JContainer",
			"Newtonsoft.Json.Linq.JObject",
			"Newtonsoft.Json.Linq.JArray"
		};

		private const string JTOKEN_NAME = "Newtonsoft.Json.Linq.JToken";
		private const string JCONTAINER_NAME = "Newtonsoft.Json.Linq.JContainer";
		private const string JOBJECT_NAME = "Newtonsoft.Json.Linq.JObject";
		private const string JARRAY_NAME = "Newtonsoft.Json.Linq.JArray";
		private const string JPROPERTY_NAME = "Newtonsoft.Json.Linq.JProperty";
		private const string JVALUE_NAME = "Newtonsoft.Json.Linq.JValue";

		/// <summary>
		/// These flags are volatile so the lock-free checks in InitializeReflection see writes from
		/// other threads.
		/// </summary>
		private static volatile bool _isInitialized;
		private static volatile bool _initializationFailed;

		private static Type _jTokenType;
		private static Type _jObjectType;
		private static Type _jArrayType;
		private static Type _jPropertyType;
		private static Type _jValueType;

		private static PropertyInfo _jPropertyName;
		private static PropertyInfo _jPropertyValue;
		private static PropertyInfo _jValueValue;
		private static MethodInfo _jTokenChildren;

		private static object _initializationLock = new object();

		/// <summary>
		/// Special deserialization for JToken values. This will complete the analysis if the object is detected to be a JToken.
		/// </summary>
		/// <param name="modelObject">This object is checked to see if it is a JToken.</param>
		/// <param name="result">If the modelObject is a JToken, this object will be populated with BodyParsingInputs contained in the JToken.</param>
		/// <returns>bool True if this type should stop analysis (was JToken), false otherwise.</returns>
		public static bool ProcessJsonToken(object modelObject, List<BodyParsingInput> result, bool assessEnabled)
		{
			//
			// This logic is added for performance consideration when using polymorphic recursion.
			//

			if (result == null || modelObject == null)
			{
				return false;
			}
			
			var objType = modelObject.GetType().FullName;

			// Returns false for non-token objects so the caller continues its normal reflection
			// path.
			if (!JTOKEN_NAMES.Contains(objType))
			{
				return false;
			}

			//
			// Perform reflection or useful operations on the JToken and return the BodyParsingInput value.
			//
			if (!InitializeReflection(modelObject))
			{
				// unexpected execution
				return true;
			}

			//
			// When we're doing a full parse of the request body for assess, we want to track the name of properties (object graph)
			// so we can send back a correct object graph path when the finding happens.
			// We only use this for dataflow, so no need for the memory expense if we don't need it.
			//
			var objectGraph = assessEnabled ? new Stack<string>() : null;

			TraverseToken(modelObject, result, objectGraph);

			// ProcessJsonToken executed successfully. BodyParsingInput obtained.
			Logging.LogDebug("ProcessJsonToken executed returning the input count: {0}", result.Count);

			return true;
		}

		/// <summary>
		/// Check if initialization succeeds for this assembly and JToken implementation.
		/// </summary>
		/// <param name="modelObject">This is the potential source.</param>
		/// <returns></returns>
		public static bool InitializeReflection(object modelObject)
		{
			// A failure is permanent for the process until Reset is called. Token bodies are then
			// never parsed again.
			if (_initializationFailed)
			{
				// Initialization failed previously. No need to retry.
				return false;
			}

			if (_isInitialized)
			{
				// Initialization already succeeded. Proceed to parse.
				return true;
			}

			if (modelObject == null)
			{
				// This parameter object is null. Initialization is not worth trying.
				return false;
			}

			// Double-checked locking ensures only one thread resolves the types. The flags are
			// re-read under the lock.
			lock (_initializationLock)
			{
				if (_isInitialized)
				{
					// Initialization succeeded on another thread. Proceed to parse.
					return true;
				}

				if (_initializationFailed)
				{
					// Initialization failed on another thread.
					return false;
				}

				try
				{
					var assemblyTest = modelObject.GetType().Assembly;

					// The types are resolved from the assembly of the first token seen, not from a
					// compile-time reference.
					if (assemblyTest.GetName().Name == NEWTONSOFT_ASSEMBLY_NAME)
					{
						_jTokenType = assemblyTest.GetType(JTOKEN_NAME);
						_jObjectType = assemblyTest.GetType(JOBJECT_NAME);
						_jArrayType = assemblyTest.GetType(JARRAY_NAME);
						_jPropertyType = assemblyTest.GetType(JPROPERTY_NAME);
						_jValueType = assemblyTest.GetType(JVALUE_NAME);


						_jPropertyName = _jPropertyType.GetProperty("Name");
						_jPropertyValue = _jPropertyType.GetProperty("Value");
						_jValueValue = _jValueType.GetProperty("Value");
						// Only the non-generic Children overload is used, because it can be
						// invoked with no type arguments.
						_jTokenChildren = _jTokenType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
							.Where(mi => mi.Name == "Children")
							.Where(mi => !mi.IsGenericMethod)
							.FirstOrDefault();

						// All members must resolve, or the whole initialization counts as failed.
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
							Logging.LogDebug("Successfully loaded Newtonsoft JToken types for reflection.");
							_initializationFailed = false;
							_isInitialized = true;
							return true;
						}
						else
						{
							Logging.LogError(
								"JsonTypeReflection initialization failed to get JToken types from assembly: {0} and supplied modelObject: {1}.",
								assemblyTest.FullName,
								modelObject.GetType().ToString());
						}
					}
					else
					{
						Logging.LogError(
							"JsonTypeReflection initialization failed to match {0} for assembly: {1} and supplied modelObject: {2}.",
							NEWTONSOFT_ASSEMBLY_NAME,
							assemblyTest.FullName,
							modelObject.GetType().ToString());
					}
				}
				catch (AmbiguousMatchException e)
				{
					Logging.LogError(
						"Error reflecting over JToken types: {0}", e);
				}
			}

			// Every path that reaches this point marks initialization as permanently failed.
			Logging.LogError(
				"Error during JsonTypeReflection.InitializeReflection. Deserialization will not occur, but requests will still support dataflow.");
			
			// When initialization fails, set the failed flag to ensure no further attempts are made.
			_initializationFailed = true;
			return false;
		}

		/// <summary>
		/// This is used for unit tests
		/// </summary>
		public static void Reset()
		{
			// The cached types are cleared so the next call resolves them again from whatever
			// assembly is seen.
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
		/// Private recursive method used for traversing a JToken structure and appending any value/property values
		/// to BodyParsingInputs to return a complete body representation for analysis.
		/// </summary>
		/// <param name="token">The JToken to inspect.</param>
		/// <param name="result">The results list to append values to.</param>
		private static void TraverseToken(
			object token, 
			List<BodyParsingInput> result,
			Stack<string> objectGraph,
			int depth = 0)
		{
			//
			// How deeply we want to evaluate the body. This is a hard cut-off for request deserialization.
			//
			const int MAX_DEPTH = 10;

			// Nesting deeper than 10 levels is silently dropped. A property and its value each use
			// one level.
			if (depth >= MAX_DEPTH)
			{
				return;
			}

			if (token == null)
			{
				return;
			}

			// increase the depth by 1 for each recursive operation
			depth++;

			if (IsJProperty(token))
			{
				string propName = GetJPropertyName(token);
				
				// Property names parsed from the body are not interned, so every non-empty name is reported
				if (!string.IsNullOrEmpty(propName))
				{
					var graphPath = objectGraph != null ? String.Join("/", objectGraph.Reverse().ToArray()) : null;

					// Add the property name to the result
					var bpi = new BodyParsingInput(BodyParsingInputType.String, "Property", graphPath)
					{
						Value = propName
					};

					result.Add(bpi);
				}

				// The name is pushed only while its value is traversed. It must be popped to keep
				// sibling paths correct.
				objectGraph?.Push(propName);

				// Perform recursion on JProperty value
				TraverseToken(GetJPropertyValue(token), result, objectGraph, depth);

				objectGraph?.Pop();
			}
			else if (IsJValue(token))
			{
				// Non-string values such as numbers and booleans become null here and are skipped.
				string jValueString = GetJValueValue(token) as string;

				// We don't interned string literal values, only property names. 
				// given:
				//		{ "name" : "read", "options" : "value1" }
				// "value1 would more than likely be interned as it is a string literal, but may not be
				if (!string.IsNullOrEmpty(jValueString))
				{
					var graphPath = objectGraph != null ? String.Join("/", objectGraph.Reverse().ToArray()) : null;

					var bpi = new BodyParsingInput(
						BodyParsingInputType.String,
						"Value",
						graphPath)
					{
						Value = jValueString
					};

					result.Add(bpi);
				}
			}
			else if (IsJArray(token))
			{
				foreach (object child in GetChildren(token))
				{
					// Array and object children push a marker such as "JArray". A value at a.b
					// inside an object gets the path "JObject/a".
					objectGraph?.Push("JArray");

					TraverseToken(child, result, objectGraph, depth);

					objectGraph?.Pop();
				}
			}
			else if (IsJObject(token))
			{
				foreach (object child in GetChildren(token))
				{
					objectGraph?.Push("JObject");

					TraverseToken(child, result, objectGraph, depth);

					objectGraph?.Pop();
				}
			}
			else
			{
				// Indicates potentially missing type.
				Logging.LogDebug("Unexpected JToken type: {0}", token.GetType().ToString());
			}
		}

		/// <summary>
		/// These are exact type matches, so a derived type falls through to the unexpected-type
		/// log.
		/// </summary>
		private static bool IsJProperty(object token) => (token.GetType() == _jPropertyType);

		private static bool IsJValue(object token) => (token.GetType() == _jValueType);

		private static bool IsJArray(object token) => (token.GetType() == _jArrayType);

		private static bool IsJObject(object token) => (token.GetType() == _jObjectType);

		private static string GetJPropertyName(object jProperty)
			=> _jPropertyName?.GetValue(jProperty) as string;

		private static object GetJPropertyValue(object jProperty)
			=> _jPropertyValue?.GetValue(jProperty);

		private static object GetJValueValue(object jValue)
			=> _jValueValue?.GetValue(jValue);

		private static System.Collections.IEnumerable GetChildren(object jToken)
			=> (System.Collections.IEnumerable)_jTokenChildren?.Invoke(jToken, null);
	}
}
