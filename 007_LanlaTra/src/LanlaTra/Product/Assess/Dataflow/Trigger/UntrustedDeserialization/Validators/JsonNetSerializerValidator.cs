/*
 * Decides whether a Json.NET serializer call can be treated as safe from type-name-driven
 * deserialization. It binds reflection accessors onto the live serializer instance, caching them
 * per serializer type. With no known target type, only the serializer-wide TypeNameHandling and
 * the binder are checked. Otherwise the target type's contract graph is walked through the
 * contract resolver, looking for any member, item, key or value whose effective TypeNameHandling
 * is not None. A call is safe when no such node is found or a non-default binder is set, and any
 * binding or contract failure yields unsafe.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators
{
  public class JsonNetSerializerValidator : IUntrustedDeserializationValidator
  {
    /// <summary>
    /// One node of the contract walk: the type reached, the type and property it was reached
    /// through (both null at the root), its container contract if any, and the TypeNameHandling
    /// value that applies to it.
    /// </summary>
    private record Vertex(
      Type TargetType,
      Type? ParentType,
      JsonPropertyAccessor? SourceJsonProperty,
      object TargetJsonContainerContract,
      int ResolvedTypeNameHandling
    );

    /// <summary>
    /// Compared against the runtime full name of the configured binder; a match, or no binder at
    /// all, counts as the default binder.
    /// </summary>
    private const string DefaultInstanceFullName = "Newtonsoft.Json.Serialization.DefaultSerializationBinder";
    /// <summary>
    /// TypeNameHandling values travel as ints through the accessors, so None is matched by its
    /// numeric value.
    /// </summary>
    private const int TypeNameHandlingNone = 0;
    /// <summary>
    /// The root starts with this many levels remaining and each descent subtracts one, so the walk
    /// stops with a warning once a branch goes deeper than this many levels below the root.
    /// </summary>
    private const int MaxWalkDepth = 15;

    private static readonly ILogger Logger = NLogManager.CreateLogger("JsonNetSerializerValidator");
    /// <summary>
    /// Accessor factories are built once per concrete serializer type and reused for every later
    /// call on instances of that type.
    /// </summary>
    private readonly ConcurrentDictionary<Type, JsonSerializerAccessorFactory>
      _jsonSerializerAccessorFactoryCache = new ConcurrentDictionary<Type, JsonSerializerAccessorFactory>();

    /// <summary>
    /// Matches by exact full name only, so subclasses or other serializer types are not validated
    /// here.
    /// </summary>
    public bool CanValidate(Type thisObjectType)
    {
      var canValidate = false;
      var fullName = thisObjectType.FullName;

      switch (fullName)
      {
        case "Newtonsoft.Json.JsonSerializer":
        case "Newtonsoft.Json.Serialization.JsonSerializerProxy":
          canValidate = true;
          break;
      }

      return canValidate;
    }

    public bool IsSafe(
      object thisObject,
      ref DataflowContext context,
      ref TrackingContext tracking)
    {
      // The second argument of the intercepted call is the deserialization target: a Type is used
      // directly, any other object by its runtime type, and null leads to the serializer-wide
      // check only.
      var paramObj = context.ParamArray[1];
      var parameterType = paramObj as Type ?? paramObj?.GetType();

      return IsSafe(thisObject, parameterType);
    }

    public bool IsSafe(object thisObject, Type? targetType)
    {
      var objectType = thisObject.GetType();

      var isBound = _jsonSerializerAccessorFactoryCache
        .GetOrAdd(objectType, type => new JsonSerializerAccessorFactory(type))
        .TryBindAccessor(thisObject, out var jsonSerializerAccessor);

      if (!isBound)
      {
        Logger.Warn(
          $"Failed to bind '{objectType.FullName}' from '{objectType.Assembly.FullName}' for reflection. " +
          "This may result in false positives.");
      }

      // A serializer that cannot be bound is reported as unsafe rather than skipped.
      return isBound && IsSafeInternal(jsonSerializerAccessor, targetType);
    }

    private bool IsSafeInternal(JsonSerializerAccessor jsonSerializerAccessor, Type? targetType)
    {
      // Without a known target type there is no graph to inspect, so the call is judged by the
      // serializer-wide type-name handling and the binder alone.
      if (targetType is null)
      {
        // Example: handling None (0) is safe; Auto with a custom binder is safe; Auto with the
        // default or no binder is unsafe. A null handling value is not 0, so it falls through to
        // the binder check.
        return jsonSerializerAccessor.GetTypeNameHandling() == TypeNameHandlingNone || !JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);
      }

      try
      {
        var hasDisabledTypeNameHandling = HasContractTypeNameHandlingDisabled(jsonSerializerAccessor, targetType);
        var usesDefaultBinder = JsonSerializerUsesDefaultBinder(jsonSerializerAccessor);
        return hasDisabledTypeNameHandling || !usesDefaultBinder;
      }
      catch (TargetInvocationException e)
      {
        Logger.Debug(e, () => "An exception occurred while invoking underlining types.");
        Logger.Warn(
          $"Failed to render json contracts for target type '{Log.Mask(targetType)}'. " +
          "This may cause false positives.");
        return false;
      }
      catch (Exception e)
      {
        Logger.Warn(e,
          () => $"Failed to render json contracts for target type '{Log.Mask(targetType)}'. " +
            "This may cause false positives.");
        return false;
      }
    }

    private bool HasContractTypeNameHandlingDisabled(
      JsonSerializerAccessor jsonSerializerAccessor, Type targetType)
    {
      var defaultTypeNameHandling = jsonSerializerAccessor.GetTypeNameHandling();

      // A missing serializer-wide value is treated as not disabled, leaving the decision to the
      // binder check.
      if (defaultTypeNameHandling is null)
      {
        return false;
      }

      var jsonContractResolver = jsonSerializerAccessor.GetContractResolver();

      if (jsonContractResolver is null)
      {
        Logger.Debug("Failed to get contract resolver, assuming contract type name handling is disabled.");
        // Without a resolver no graph can be built, so the contracts count as not disabled.
        return false;
      }

      var typeNameHandlingEnabledTypes = ResolveTypeGraph(
        jsonContractResolver,
        targetType,
        defaultTypeNameHandling.Value);

      // The walk is lazy, so FirstOrDefault stops resolving contracts at the first node whose
      // effective handling is not None.
      var firstResult = typeNameHandlingEnabledTypes
        .FirstOrDefault(x => x.ResolvedTypeNameHandling != TypeNameHandlingNone);

      if (firstResult != null)
      {
        // The property path is logged only when both the parent type and the property are known;
        // root nodes and collection elements reached without a property use the shorter message.
        switch (firstResult.ParentType is null, firstResult.SourceJsonProperty is null)
        {
          case (false, false):
            Logger.Debug(() =>
              $"Type '{Log.Mask(firstResult.TargetType.FullName)}' from " +
              $"'{Log.Mask(firstResult.ParentType.FullName)}'.'{Log.Mask(firstResult.SourceJsonProperty.GetPropertyName())}' " +
              $"was found to have TypeNameHandling set to effectively {firstResult.ResolvedTypeNameHandling}.");
            break;
          default:
            Logger.Debug(() =>
              $"Type '{Log.Mask(firstResult.TargetType.FullName)}' " +
              $"was found to have TypeNameHandling set to effectively {firstResult.ResolvedTypeNameHandling}.");
            break;
        }
      }

      var safe = firstResult is null;
      return safe;
    }

    private IEnumerable<Vertex> ResolveTypeGraph(
      JsonContractResolverAccessor jsonContractResolverAccessor,
      Type root,
      int defaultTypeNameHandling)
    {
      foreach (var vertex in ResolveTypeGraph(
        jsonContractResolverAccessor,
        root,
        parentType: default,
        sourceJsonPropertyAccessor: default,
        visited: new HashSet<Type>(),
        defaultTypeNameHandling,
        MaxWalkDepth))
      {
        yield return vertex;
      }
    }

    private IEnumerable<Vertex> ResolveTypeGraph(
      JsonContractResolverAccessor jsonContractResolverAccessor,
      Type targetType,
      Type? parentType,
      JsonPropertyAccessor? sourceJsonPropertyAccessor,
      HashSet<Type> visited,
      int defaultTypeNameHandling,
      int maxDepth)
    {
      if (maxDepth < 0)
      {
        Logger.Warn(
          $"When walking the input object graph, a maximum depth of {MaxWalkDepth} was reached. " +
          $"To protect the application, further walking of this object has been stopped. " +
          $"This may introduce untrusted deserialization false negatives."
        );

        yield break;
      }

      var targetContractTypeAccessor = jsonContractResolverAccessor.ResolveContract(targetType);
      var containerContract = targetContractTypeAccessor as JsonContainerContractAccessor;
      // Precedence: the property's own TypeNameHandling, then the container's item setting, then
      // the property's item setting, then the serializer default. Example: an unset property of a
      // list type whose contract has item handling Auto resolves to Auto, so the graph is flagged.
      var typeNameHandling = sourceJsonPropertyAccessor?.GetTypeNameHandling()
        ?? containerContract?.GetItemTypeNameHandling()
        ?? sourceJsonPropertyAccessor?.GetItemTypeNameHandling()
        ?? defaultTypeNameHandling;

      // Each node is yielded before the visited check, so a type reached again through another
      // property still has its own handling judged; only its children are not expanded again.
      yield return new Vertex(
        targetType,
        parentType,
        sourceJsonPropertyAccessor,
        containerContract,
        typeNameHandling);

      // The visited set is shared across the whole walk, which stops cycles in recursive types and
      // expands each type's members once.
      if (!visited.Contains(targetType))
      {
        visited.Add(targetType);

        if (targetContractTypeAccessor is JsonObjectContractAccessor jsonObjectContractAccessor)
        {
          foreach (var jsonPropertyAccessor in jsonObjectContractAccessor.GetProperties())
          {
            // A constructor parameter with a matching name overrides the member's settings for
            // handling, while the type walked still comes from the member itself.
            var effectiveProperty = jsonObjectContractAccessor.CreatorParametersGetClosestMatchProperty(
              jsonPropertyAccessor.GetPropertyName());

            if (effectiveProperty is null)
            {
              effectiveProperty = jsonPropertyAccessor;
            }

            var propertyAccessor = effectiveProperty;

            foreach (var vertex in ResolveTypeGraph(
              jsonContractResolverAccessor,
              jsonPropertyAccessor.GetPropertyType(),
              targetType,
              propertyAccessor,
              visited,
              defaultTypeNameHandling,
              maxDepth - 1))
            {
              yield return vertex;
            }
          }
        }

        if (targetContractTypeAccessor is JsonArrayContractAccessor jsonArrayContractAccessor &&
          jsonArrayContractAccessor.GetCollectionItemType() is { } collectionItemType)
        {
          // Elements carry the property that led to the collection, so that property's item
          // handling applies to them.
          foreach (var vertex in ResolveTypeGraph(
            jsonContractResolverAccessor,
            collectionItemType,
            targetType,
            sourceJsonPropertyAccessor,
            visited,
            defaultTypeNameHandling,
            maxDepth - 1))
          {
            yield return vertex;
          }
        }

        // Keys and values are walked separately, each carrying the dictionary's property.
        if (targetContractTypeAccessor is JsonDictionaryContractAccessor jsonDictionaryContractAccessor)
        {
          if (jsonDictionaryContractAccessor.GetDictionaryKeyType() is { } keyType)
          {
            foreach (var vertex in ResolveTypeGraph(
              jsonContractResolverAccessor,
              keyType,
              targetType,
              sourceJsonPropertyAccessor,
              visited,
              defaultTypeNameHandling,
              maxDepth - 1))
            {
              yield return vertex;
            }
          }

          if (jsonDictionaryContractAccessor.GetDictionaryValueType() is { } valueType)
          {
            foreach (var vertex in ResolveTypeGraph(
              jsonContractResolverAccessor,
              valueType,
              targetType,
              sourceJsonPropertyAccessor,
              visited,
              defaultTypeNameHandling,
              maxDepth - 1))
            {
              yield return vertex;
            }
          }
        }
      }
    }

    private bool JsonSerializerUsesDefaultBinder(JsonSerializerAccessor jsonSerializerAccessor)
    {
      // The binder from GetSerializationBinder wins; GetBinder is consulted only when that returns
      // null.
      var currentBinderTypeName =
        jsonSerializerAccessor.GetSerializationBinder()?.GetType().FullName
        ?? jsonSerializerAccessor.GetBinder()?.GetType().FullName;

      // No binder at all is treated the same as the default binder.
      var usesDefaultBinder = currentBinderTypeName == DefaultInstanceFullName || currentBinderTypeName is null;

      if (!usesDefaultBinder)
      {
        Logger.Debug(() => $"A non-default binder '{Log.Mask(currentBinderTypeName)}' was detected, " +
          $"will assume protections are enabled.");
      }

      return usesDefaultBinder;
    }
  }
}
