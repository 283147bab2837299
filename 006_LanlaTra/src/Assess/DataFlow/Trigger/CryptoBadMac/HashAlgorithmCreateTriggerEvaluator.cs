/*
 * Flags a HashAlgorithm.Create call as a finding when the returned object's type is, or derives
 * from, MD5, SHA1 or RIPEMD160. The trigger entry point turns the call's arguments into a hash
 * name, using a placeholder for the no-argument overload. It hands that name with the return value
 * to IsSatisfied, which caches one result per name in a concurrent dictionary.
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
using LanlaTra.Product.Assess.Dataflow.Trigger.CryptoBadMac;

namespace LanlaTra.Assess.DataFlow.Trigger.CryptoBadMac;

public class HashAlgorithmCreateTriggerEvaluator : IHashAlgorithmCreateTriggerEvaluator
{
    /// <summary>
    /// Name used as the cache key when Create() is called without a name.
    /// </summary>
    private const string SystemDefault = "<system-default>";

    private readonly ISet<string> _unsafeHashAlgorithmBaseTypes;
    private readonly ConcurrentDictionary<string, bool> _resultCache;

    public HashAlgorithmCreateTriggerEvaluator()
    {
        _unsafeHashAlgorithmBaseTypes = new HashSet<string>(
            new[]
            {
                "System.Security.Cryptography.MD5",
                "System.Security.Cryptography.SHA1",
                "System.Security.Cryptography.RIPEMD160"
            },
            StringComparer.Ordinal);

        _resultCache = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
    }

    public bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
    {
        // One argument is the name passed to Create(string), and no arguments means Create(); any
        // other count is never a finding.
        if (context.ParamArray.Length == 1)
            return IsSatisfied(context.ParamArray[0], context.ReturnObject);

        if (context.ParamArray.Length == 0)
            return IsSatisfied(SystemDefault, context.ReturnObject);

        return false;
    }

    /// <summary>
    /// A non-string or blank name or a null result returns false and caches nothing. Because the
    /// name alone is the key, the type of the first object seen for a name settles the answer for
    /// later calls with that name.
    /// </summary>
    public bool IsSatisfied(object hashNameObj, object hashAlgorithm)
    {
        if (hashNameObj is not string hashName)
            return false;

        if (string.IsNullOrWhiteSpace(hashName))
            return false;

        if (hashAlgorithm == null)
            return false;

        // Cache all results.
        return _resultCache.GetOrAdd(hashName, (key, algorithm) => IsSatisfiedImpl(hashName, algorithm), hashAlgorithm);
    }

    public bool IsCached(string hashName)
    {
        return _resultCache.ContainsKey(hashName);
    }

    /// <summary>
    /// Returns true, meaning unsafe, as soon as any type in the chain has a listed full name; a
    /// subclass of SHA1 matches at its SHA1 base.
    /// </summary>
    private bool IsSatisfiedImpl(string hashName, object hashAlgorithm)
    {
        var hashAlgorithmType = hashAlgorithm.GetType();

        Logger.Trace(() => $"Validating hash algorithm '{hashName}' of type '{hashAlgorithmType.FullName}' for safety.");

        foreach (var type in GetInheritanceHierarchy(hashAlgorithmType))
        {
            if (_unsafeHashAlgorithmBaseTypes.Contains(type.FullName))
            {
                Logger.Debug(() => $"A hash algorithm '{hashName}' of type '{type.Name}' ('{hashAlgorithmType.FullName}' -> '{type.FullName}') was detected and is considered unsafe.");
                return true;
            }
        }

        Logger.Trace(() => $"Validated hash algorithm '{hashName}' of type '{hashAlgorithmType.FullName}' as safe.");

        return false;
    }

    /// <summary>
    /// Walks from the given type through each BaseType until null, yielding the type itself first.
    /// </summary>
    private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            yield return current;
        }
    }

    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(HashAlgorithmCreateTriggerEvaluator));
}
