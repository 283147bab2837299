/*
 * Flags a SymmetricAlgorithm.Create call as a finding when the returned object's type is, or
 * derives from, DES or RC2. The trigger entry point maps the call's arguments to an algorithm
 * name, using a placeholder name for the no-argument overload, and passes that name with the
 * return value to IsSatisfied. Results are cached per name in a concurrent dictionary, so the type
 * check runs once per name, and IsCached reports whether a name has been seen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadCiphers;

namespace LanlaTra.Assess.DataFlow.Trigger.CryptoBadCiphers;

public interface ISymmetricAlgorithmCreateValidator : ITriggerEvaluator
{
    bool IsSatisfied(object algNameObj, object symmetricAlgorithm);
    bool IsCached(string hashName);
}

public class SymmetricAlgorithmCreateValidator : ISymmetricAlgorithmCreateValidator
{
    /// <summary>
    /// Cache key for the no-argument Create overload, which has no name argument.
    /// </summary>
    private const string SystemDefault = "<system-default>";

    /// <summary>
    /// Full type names, compared ordinally against each type in the created object's inheritance
    /// chain.
    /// </summary>
    private readonly ISet<string> _unsafeSymmetricAlgorithmBaseTypes;
    private readonly ConcurrentDictionary<string, bool> _resultCache;

    public SymmetricAlgorithmCreateValidator()
    {
        _unsafeSymmetricAlgorithmBaseTypes = new HashSet<string>(
            new[]
            {
                "System.Security.Cryptography.DES",
                "System.Security.Cryptography.RC2"
            },
            StringComparer.Ordinal);

        _resultCache = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
    }

    public bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
    {
        // One argument means Create(string) and zero means Create(); any other argument count is
        // never a finding.
        if (context.ParamArray.Length == 1)
            return IsSatisfied(context.ParamArray[0], context.ReturnObject);

        if (context.ParamArray.Length == 0)
            return IsSatisfied(SystemDefault, context.ReturnObject);

        return false;
    }

    /// <summary>
    /// Returns false without caching for a non-string or blank name or a null object. The cache
    /// keys on the name only, so the first object's type decides the result for every later call
    /// with that name. GetOrAdd may run the check more than once under concurrency, but it stores
    /// one result.
    /// </summary>
    public bool IsSatisfied(object algNameObj, object symmetricAlgorithm)
    {
        if (algNameObj is not string algName)
            return false;

        if (string.IsNullOrWhiteSpace(algName))
            return false;

        if (symmetricAlgorithm == null)
            return false;

        // Cache all results.
        return _resultCache.GetOrAdd(algName, (key, algorithm) => IsSatisfiedImpl(algName, algorithm), symmetricAlgorithm);
    }

    public bool IsCached(string algName)
    {
        return _resultCache.ContainsKey(algName);
    }

    /// <summary>
    /// True means unsafe: for a type deriving from DES, the walk finds
    /// System.Security.Cryptography.DES among its bases and stops there.
    /// </summary>
    private bool IsSatisfiedImpl(string algName, object symmetricAlgorithm)
    {
        var symmetricAlgorithmType = symmetricAlgorithm.GetType();

        Logger.Trace(() => $"Validating symmetric algorithm '{algName}' of type '{symmetricAlgorithmType.FullName}' for safety.");

        foreach (var type in GetInheritanceHierarchy(symmetricAlgorithmType))
        {
            if (_unsafeSymmetricAlgorithmBaseTypes.Contains(type.FullName))
            {
                Logger.Debug(() => $"A symmetric algorithm '{algName}' of type '{type.Name}' ('{symmetricAlgorithmType.FullName}' -> '{type.FullName}') was detected and is considered unsafe.");
                return true;
            }
        }

        Logger.Trace(() => $"Validated symmetric algorithm '{algName}' of type '{symmetricAlgorithmType.FullName}' as safe.");

        return false;
    }

    /// <summary>
    /// Yields the type itself first, then each base type up to System.Object, lazily.
    /// </summary>
    private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            yield return current;
        }
    }

    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(SymmetricAlgorithmCreateValidator));
}
