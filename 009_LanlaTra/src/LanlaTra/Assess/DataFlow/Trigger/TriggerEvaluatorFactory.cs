/*
 * Maps a trigger rule's name to the evaluator that will test calls for it. Three names, "xxe",
 * "untrusted-deserialization" and "ssrf", are handed to dedicated factories along with the rule.
 * Any other name, including null, gets the single DefaultTriggerEvaluator supplied to the
 * constructor, which all such rules share.
 */
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Trigger.Ssrf;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Sensors.Model;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Creates a trigger evaluator off of a trigger rule
    /// </summary>
    public class TriggerEvaluatorFactory
    {
        /// <summary>
        /// Holds the DefaultTriggerEvaluator passed in, used as the fallback for every rule name
        /// the switch does not list.
        /// </summary>
        private readonly ITriggerEvaluator notFoundTriggerEvaluator;
        private readonly IXxeEvaluatorFactory xxeEvaluatorFactory;
        private readonly IUntrustedDeserializationEvaluatorFactory deserializationEvaluatorFactory;
        private readonly SsrfTriggerFactory ssrfTriggerFactory;
        public TriggerEvaluatorFactory(
            DefaultTriggerEvaluator defaultEvaluator,
            IXxeEvaluatorFactory xxeEvaluatorFactory,
            IUntrustedDeserializationEvaluatorFactory untrustedDeserializationEvaluatorFactory,
            SsrfTriggerFactory ssrfTriggerFactory)
        {
            this.notFoundTriggerEvaluator = defaultEvaluator;
            this.xxeEvaluatorFactory = xxeEvaluatorFactory;
            this.deserializationEvaluatorFactory = untrustedDeserializationEvaluatorFactory;
            this.ssrfTriggerFactory = ssrfTriggerFactory;
        }

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            var trigger = rule.Name;
            // Matching is exact and case-sensitive, so "SSRF" falls through to the default
            // evaluator.
            switch (trigger)
            {
                case "xxe":
                    return this.xxeEvaluatorFactory.Create(rule);
                case "untrusted-deserialization":
                    return this.deserializationEvaluatorFactory.Create(rule);
                case "ssrf":
                    return this.ssrfTriggerFactory.Create(rule);
                default:
                    return this.notFoundTriggerEvaluator;
            }
        }
    }
}
