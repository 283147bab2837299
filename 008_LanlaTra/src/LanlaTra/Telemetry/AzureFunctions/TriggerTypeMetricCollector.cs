/*
 * Counts how often each trigger type name is added, keeping the totals in one dictionary until
 * Clear empties it. Aggregate exposes that same dictionary read-only.
 */
using System.Collections.Generic;

namespace LanlaTra.Telemetry.AzureFunctions;

/// <inheritdoc cref="ITriggerTypeMetricCollector"/>
public class TriggerTypeMetricCollector : ITriggerTypeMetricCollector
{
    /// <summary>
    /// Stores trigger type counts
    /// </summary>
    private readonly Dictionary<string, int> _triggerTypeAggregate = new();

    /// <inheritdoc cref="ITriggerTypeMetricCollector" />
    public IReadOnlyDictionary<string, int> Aggregate => _triggerTypeAggregate;

    /// <inheritdoc cref="ITriggerTypeMetricCollector" />
    public void Clear() => _triggerTypeAggregate.Clear();

    /// <inheritdoc cref="ITriggerTypeMetricCollector" />
    public void Add(string triggerTypeName)
    {
        // With the default string comparer, keys are case-sensitive, so "Http" and "http" count
        // separately.
        if (_triggerTypeAggregate.TryGetValue(triggerTypeName, out var count))
        {
            // For example, adding "Http" a second time reads 1, pre-increments it and stores 2.
            _triggerTypeAggregate[triggerTypeName] = ++count;
        }
        else
        {
            _triggerTypeAggregate[triggerTypeName] = 1;
        }
    }
}
