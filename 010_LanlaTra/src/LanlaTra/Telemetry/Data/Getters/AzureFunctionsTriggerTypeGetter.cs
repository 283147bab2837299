/*
 * Turns the collector's per-trigger counts into report entries and then clears the collector. Each
 * report therefore carries only the counts since the previous call.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    using System.Collections.Generic;
    using AzureFunctions;

    public class AzureFunctionsTriggerTypeGetter : IAzureFunctionsTriggerTypeGetter
    {
        /// <summary>
        /// Static, so each new instance replaces the collector for all instances.
        /// </summary>
        private static ITriggerTypeMetricCollector _triggerTypeMetricCollector;

        public AzureFunctionsTriggerTypeGetter(ITriggerTypeMetricCollector triggerTypeMetricCollector)
        {
            _triggerTypeMetricCollector = triggerTypeMetricCollector;
        }

        public IReadOnlyDictionary<string, string> AggregateTriggerTypes()
        {
            var aggregate = new Dictionary<string, string>();
            foreach (var trigger in _triggerTypeMetricCollector.Aggregate)
            {
                // Upper-cases only the first character, for example "httpTrigger" with 3 becomes
                // "azureFunctions.HttpTrigger" with "3".
                var triggerKey = char.IsLower(trigger.Key[0])
                    ? char.ToUpper(trigger.Key[0]) + trigger.Key[1..]
                    : trigger.Key;

                aggregate.Add("azureFunctions." + triggerKey, trigger.Value.ToString());
            }

            _triggerTypeMetricCollector.Clear();
            return aggregate;
        }
    }
}
