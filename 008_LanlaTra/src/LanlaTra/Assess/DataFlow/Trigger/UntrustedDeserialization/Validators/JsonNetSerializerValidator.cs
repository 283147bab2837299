using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;
using LanlaTra.Sensors.DataFlow;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
	/// <summary>
	/// This untrusted deserialization validator is an implementation of <see cref="IUntrustedDeserializationValidator"/>.
	///
	/// This class bundles methods, types, and logic to detect usage of NewtonSoft.Json / JSON.NET instances and determine
	/// if the instance has TypeNameHandling set to anything other than TypeNameHandling.None.
	///
	/// To support the breath of different object graphs while also trying to reduce false positives, we first cache instance
	/// types from NewtonSoft.Json. Then, when a new instance is detected, we attempt to derive a TypeNameHandling value.
	///
	/// If we are unable to derive the target TypeNameHandling, we resort to rule based heuristics. If these heuristics
	/// fail to detect dangerous usage of TypeNameHandling, one of the following could have occured:
	/// 1. The instance is using TypeNameHandling.None (which is not untrusted)
	/// 2. The object graph was too large / complex for us to derive untrust and we gave up (false negative)
	/// 3. NewtonSoft.Json has a heuristic we didn't account for.
	///
	/// In the event this validator fails to detect untrusted TypeNameHandling usage, a false negative occured.
	/// </summary>
	public class JsonNetSerializerValidator : IUntrustedDeserializationValidator
	{
		/// <summary>
		/// The logger used for the JsonNetSerializerValidator that can be configured in the Telrario.NLog.config file.
		/// To enable debug logging for this Json.NET validator add the following entry to the Targets.rules section:
		///
		/// <logger name = "JsonNetSerializerValidator*" minlevel="Trace" writeTo="telrario_as debug"/>.
		/// </summary>
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(JsonNetSerializerValidator));

		/// <summary>
		/// The full name of the default newtonsoft json serialization binder.
		/// </summary>
		private const string DefaultInstanceFullName = "Newtonsoft.Json.Serialization.DefaultSerializationBinder";

		/// <summary>
		/// The expected TypeNameHandling value that indicates a target instance is safe.
		/// </summary>
		private const int TypeNameHandlingNone = 0;

		/// <summary>
		/// The maximum object depth we will walk in the event we
		/// handle an instance that we know points to a down stream type.
		/// </summary>
		private const int MaxWalkDepth = 15;

		/// <see cref="IUntrustedDeserializationValidator.CanValidate"/>
		public bool CanValidate(Type thisObjectType)
		{
			// Matching by full name rather than by type identity lets any loaded Newtonsoft.Json
			// assembly match without this agent referencing it.
			return thisObjectType.FullName is
				       "Newtonsoft.Json.JsonSerializer" or
				       "Newtonsoft.Json.Serialization.JsonSerializerProxy";
		}

		/// <see cref="IUntrustedDeserializationValidator.IsSafe"/>
		public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
		{
			// When the second parameter is a Type it is used directly; otherwise its runtime type
			// is used. A null parameter gives a null target type.
			object paramArrayObject = context.ParamArray[1];
			Type targetType = paramArrayObject is Type t ? t : paramArrayObject?.GetType();
			return IsSafe(thisObject, targetType);
		}

		/// <see cref="IUntrustedDeserializationValidator.IsSafe"/>
		public bool IsSafe(object thisObject, Type targetType)
		{
			Type thisType = thisObject.GetType();
			// One accessor factory is cached per serializer type, so the reflection setup runs
			// once per type. If binding fails, the instance is reported as not safe.
			if (_jsonSerializerAccessorFactoryCache.GetOrAdd(thisType, (type) => new(type)).TryBindAccessor(thisObject, out JsonSerializerAccessor jsonSerializerAccessor))
			{
				return IsSafeInternal(jsonSerializerAccessor, targetType);
			}

			Logger.Warn($"Failed to bind '{thisType.FullName}' from '{thisType.Assembly.FullName}' for reflection. This may result in false positives.");

			return false;
		}

		/// <summary>
		/// A cache describing the type NewtonSoft.Json.JsonSerializer and NewtonSoft.Json.Serialization.JsonSerializerProxy.
		/// This is used to optimize accessing their respective members.
		/// </summary>
		private readonly ConcurrentDictionary<Type, JsonSerializerAccessorFactory> _jsonSerializerAccessorFactoryCache = new();

		private bool IsSafeInternal(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
		{
			// A null target type has no contract graph to walk, so it is judged by the
			// serializer-wide type-name handling and the binder alone.
			if (targetType is null)
			{
				return jsonSerializerAccessor.GetTypeNameHandling() == TypeNameHandlingNone || !JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);
			}

			try
			{
				bool hasContractTypeNameHandlingIsNone = HasContractTypeNameHandlingDisabled(jsonSerializerAccessor, targetType);
				bool usesDefaultBinder = JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);

				// The instance is safe when every vertex resolves to None, or when a non-default
				// binder restricts which types can be created.
				return hasContractTypeNameHandlingIsNone || !usesDefaultBinder;
			}
			catch (TargetInvocationException e)
			{
				Logger.Debug(e, "An exception occured while invoking underlining types.");
				Logger.Warn($"Failed to render json contracts for target type '{Log.Mask(targetType)}'. This may cause false positives.");
			}
			catch (Exception e)
			{
				Logger.Warn(e, $"Failed to render json contracts for target type '{Log.Mask(targetType)}'. This may cause false positives.");
			}

			return false;
		}

		private bool HasContractTypeNameHandlingDisabled(JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
		{
			// If TypeNameHandling cannot be read as an int, handling is not treated as disabled.
			if (jsonSerializerAccessor.GetTypeNameHandling() is not int defaultTypeNameHandlingValue)
			{
				return false;
			}

			JsonContractResolverAccessor jsonContractResolverAccessor = jsonSerializerAccessor.GetContractResolver();
			if (jsonContractResolverAccessor == null)
			{
				Logger.Debug("Failed to get contract resolver, assuming contract type name handling is disabled.");
				return false;
			}

			// FirstOrDefault stops the lazy walk at the first vertex that is not None, so the rest
			// of the graph is never resolved.
			Vertex firstResult =
				ResolveTypeGraph(jsonContractResolverAccessor, targetType, defaultTypeNameHandlingValue)
				.FirstOrDefault(x => x.ResolvedTypeNameHandling != TypeNameHandlingNone);
			if (firstResult != null)
			{
				if (firstResult.ParentType != null && firstResult.SourceJsonProperty != null)
				{
					// The message is built inside a lambda so that no strings or masking are
					// computed unless debug logging is enabled.
					Logger.Debug(() =>
					{
						string typeFullName = firstResult.TargetType.FullName;
						string parentTypeFullName = firstResult.ParentType.FullName;
						string propertyName = firstResult.SourceJsonProperty.GetPropertyName();

						return $"Type '{Log.Mask(typeFullName)}' from '{Log.Mask(parentTypeFullName)}'.'{Log.Mask(propertyName)}' was found to have TypeNameHandling set to effectively {firstResult.ResolvedTypeNameHandling}.";
					});
				}
				else
				{
					Logger.Debug(() =>
					{
						string typeFullName = firstResult.TargetType.FullName;
						return $"Type '{Log.Mask(typeFullName)}' was found to have TypeNameHandling set to effectively {firstResult.ResolvedTypeNameHandling}.";
					});
				}
			}
			// This is true only when no vertex within the depth limit resolved to something other
			// than None.
			return firstResult == null;
		}

		private record Vertex(Type TargetType, Type ParentType, JsonPropertyAccessor SourceJsonProperty, object TargetJsonContainerContract, int ResolvedTypeNameHandling);

		private IEnumerable<Vertex> ResolveTypeGraph(
			JsonContractResolverAccessor jsonContractResolverAccessor,
			Type root,
			int defaultTypeNameHandling)
		{
			foreach (Vertex vertex in ResolveTypeGraph(
				jsonContractResolverAccessor,
				root,
				null,
				null,
				new HashSet<Type>(),
				defaultTypeNameHandling,
				MaxWalkDepth))
			{
				yield return vertex;
			}
		}

		private IEnumerable<Vertex> ResolveTypeGraph(
			JsonContractResolverAccessor jsonContractResolverAccessor,
			Type targetType,
			Type parentType,
			JsonPropertyAccessor sourceJsonPropertyAccessor,
			HashSet<Type> visited,
			int defaultTypeNameHandling,
			int maxDepth)
		{
			// The root starts at MaxWalkDepth and each level subtracts one, so with 15 the root
			// plus 15 nested levels are yielded. A type 16 levels down gets -1 and ends that
			// branch with a warning; anything beyond it goes unchecked.
			if (maxDepth < 0)
			{
				Logger.Warn(
					   $"When walking the input object graph, a maximum depth of {MaxWalkDepth} was reached. " +
					   $"To protect the application, further walking of this object has been stopped. This may introduce untrusted deserialization false negatives.");
				yield break;
			}

			JsonContractTypeAccessor jsonContractTypeAccessor = jsonContractResolverAccessor.ResolveContract(targetType);
			JsonContainerContractAccessor jsonContainerContractAccessor =
				jsonContractTypeAccessor as JsonContainerContractAccessor;
			// Precedence runs from the property's own TypeNameHandling, to the container's item
			// handling, to the property's item handling, to the serializer default. For example,
			// with no property setting and a container item handling of 3, the vertex resolves to
			// 3.
			var vertex = new Vertex(
				targetType,
				parentType,
				sourceJsonPropertyAccessor,
				jsonContainerContractAccessor,
				sourceJsonPropertyAccessor?.GetTypeNameHandling() ??
				jsonContainerContractAccessor?.GetItemTypeNameHandling() ??
				sourceJsonPropertyAccessor?.GetItemTypeNameHandling() ??
				defaultTypeNameHandling);

			// The vertex is yielded before the visited check. A type reached again along another
			// path is still judged with that path's settings, but its members are not walked a
			// second time.
			yield return vertex;

			if (!visited.Contains(targetType))
			{
				visited.Add(targetType);

				// Handle logic regarding when 'targetType' is a newtonsoft json object contract.
				var jsonObjectContractAccessor = jsonContractTypeAccessor as JsonObjectContractAccessor;
				if (jsonObjectContractAccessor is not null)
				{
					foreach (JsonPropertyAccessor jsonPropertyAccessor in jsonObjectContractAccessor.GetProperties())
					{
						// When the creator has a parameter that matches the property name, the
						// child vertex takes that parameter's settings instead of the property's.
						JsonPropertyAccessor constructorParameterProperty =
							jsonObjectContractAccessor.CreatorParametersGetClosestMatchProperty(jsonPropertyAccessor.GetPropertyName()) ??
							jsonPropertyAccessor;

						foreach (var innerVertex in ResolveTypeGraph(
							jsonContractResolverAccessor,
							jsonPropertyAccessor.GetPropertyType(),
							targetType,
							constructorParameterProperty,
							visited,
							defaultTypeNameHandling,
							maxDepth - 1))
						{
							yield return innerVertex;
						}
					}
				}

				// Handle logic regarding when 'targetType' is a newtonsoft json array contract.
				var jsonArrayContractAccessor = jsonContractTypeAccessor as JsonArrayContractAccessor;
				if (jsonArrayContractAccessor is not null &&
					jsonArrayContractAccessor.GetCollectionItemType() is Type jsonArrayContractCollectionItemType)
				{
					// Array items and dictionary keys and values keep the property that led to the
					// container, so that property's item handling still applies to them.
					foreach (var innerVertex in ResolveTypeGraph(
						jsonContractResolverAccessor,
						jsonArrayContractCollectionItemType,
						targetType,
						sourceJsonPropertyAccessor,
						visited,
						defaultTypeNameHandling,
						maxDepth - 1))
					{
						yield return innerVertex;
					}
				}

				// Handle logic regarding when 'targetType' is a newtonsoft json dictionary contract.
				var jsonDictionaryContractAccessor = jsonContractTypeAccessor as JsonDictionaryContractAccessor;
				if (jsonDictionaryContractAccessor is not null)
				{
					Type jsonDictionaryContractDictionaryKeyType =
						jsonDictionaryContractAccessor.GetDictionaryKeyType();
					if (jsonDictionaryContractDictionaryKeyType is not null)
					{
						foreach (var innerVertex in ResolveTypeGraph(
							jsonContractResolverAccessor,
							jsonDictionaryContractDictionaryKeyType,
							targetType,
							sourceJsonPropertyAccessor,
							visited,
							defaultTypeNameHandling,
							maxDepth - 1))
						{
							yield return innerVertex;
						}
					}

					Type jsonDictionaryContractDictionaryValueType = jsonDictionaryContractAccessor.GetDictionaryValueType();
					if (jsonDictionaryContractDictionaryValueType is not null)
					{
						foreach (var innerVertex in ResolveTypeGraph(
							jsonContractResolverAccessor,
							jsonDictionaryContractDictionaryValueType,
							targetType,
							sourceJsonPropertyAccessor,
							visited,
							defaultTypeNameHandling,
							maxDepth - 1))
						{
							yield return innerVertex;
						}
					}
				}
			}
		}

		private bool JsonSerializerUsesDefaultBinder(JsonSerializerAccessor jsonSerializerAccessor)
		{
			string currentBinderTypeName =
				jsonSerializerAccessor.GetSerializationBinder()?.GetType().FullName ??
				jsonSerializerAccessor.GetBinder()?.GetType().FullName;

			var usingDefaultBinder = currentBinderTypeName is DefaultInstanceFullName or null;

			if (!usingDefaultBinder)
			{
				Logger.Debug(() => $"A non-default binder '{Log.Mask(currentBinderTypeName)}' was detected, will assume protections are enabled.");
			}

			return usingDefaultBinder;
		}
	}
}
