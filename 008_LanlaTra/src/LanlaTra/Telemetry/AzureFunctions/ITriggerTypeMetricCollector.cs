/*
 * Collects trigger type names, exposes an aggregate mapping each string to an int, and can be
 * cleared.
 */
using System.Collections.Generic;

namespace LanlaTra.Telemetry.AzureFunctions
{
	public interface ITriggerTypeMetricCollector
	{
		void Add(string triggerTypeName);
		void Clear();
		IReadOnlyDictionary<string, int> Aggregate { get; }
	}
}
