using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Factory for Lookup Preconditions.
    /// </summary>
    public class LookupPreconditionFactory
    {
        /// <summary>
        /// Conditions are stateless, so one shared instance of each serves every rule and thread.
        /// </summary>
        private static readonly IBeforeTraceLookupCondition targetIsNullCondition = new IgnoreNullTargetCondition();
        private static readonly IBeforeTraceLookupCondition targetIsNullOrEmptyStringCondition = new IgnoreNullOrEmptyTargetCondition();
        private static readonly IBeforeTraceLookupCondition objectIsTheSameAsStringReturnCondition = new IgnoreUnchangedStringForStringO2R();
        private static readonly IBeforeTraceLookupCondition stringInternedInContextCondition = new IgnoreInternedStringHeuristic();
        private static readonly IBeforeTraceLookupCondition stringInvalidStringArrayCondition = new IgnoreStringArrayWithOnlyInvalidElements();

        /// <summary>
        /// Creates an IBeforeTraceLookupCondition based on the incoming data flow rule.
        /// </summary>
        public IBeforeTraceLookupCondition Create(PropagatorRule rule)
        {
            /*
                * These lookups are rules about the propagation itself that only
                * have one differing value, the DataFlowRule itself. As such we
                * need to know about the rule coming in so that we can choose the
                * appropriate lookups based on the portions of the rule.
                *
                * We add to our composite object by adding IBeforeTraceLookupCondition
                * instances. The composite instance has its own iteration that
                * will test for the object in question being hidden from
                * processing.
                */

            var conditions = new List<IBeforeTraceLookupCondition>();
            // Exactly one of the three target branches runs, so each rule gets one target check
            // before the source checks.
            if (rule.IsTargetOfType("System.String"))
            {
                // Added first so the composite drops null or empty targets before the reference
                // and intern checks.
                conditions.Add(targetIsNullOrEmptyStringCondition);

                if (rule.SigInfo.ClassType == "System.String")
                {
                    if (HasObjectSource(rule))
                    {
                        conditions.Add(objectIsTheSameAsStringReturnCondition);
                    }
                }

                AddConditionsForEachStringParameter(conditions, rule);

                // Added last among the string checks because it is the only one that queries the
                // intern pool.
                conditions.Add(stringInternedInContextCondition);
            }
            else if (rule.IsTargetOfType("System.String[]"))
            {
                conditions.Add(stringInvalidStringArrayCondition);
            }
            else
            {
                // all other rule events
                conditions.Add(targetIsNullCondition);
            }

            // A rule with no sources counts as all-string, and the empty-source check then cancels
            // every call.
            if (AllSourcesAreStrings(rule))
            {
                conditions.Add(new IgnoreEmptyStringSourceCondition(rule.Sources));
            }

            // A lone condition is returned as-is to skip the composite loop.
            if (conditions.Count == 1)
            {
                return conditions[0];
            }

            var composite = new CompositeBeforeTraceLookupCondition(conditions);

            return composite;
        }

        private static void AddConditionsForEachStringParameter(List<IBeforeTraceLookupCondition> conditions, PropagatorRule rule)
        {
            // this is a little more involved than the other inspections because we don't care about data flow from
            // non-string parameters to string returns, like in Decimal.ToString(int32)
            var detectionElementType = rule.Target.Type;
            // Only string-returning rules that target the return value get the same-reference
            // check per parameter.
            if (detectionElementType != DataPointerType.Return || rule.SigInfo.ReturnType != "System.String")
            {
                return;
            }

            // check the rule for string args
            foreach (var source in rule.Sources)
            {
                if (source.Type == DataPointerType.Parameter)
                {
                    // Index comes from the rule's source and must lie within the signature's
                    // parameter types, or this throws.
                    if (rule.SigInfo.ParameterTypes[source.ParameterIndex] == "System.String")
                    {
                        conditions.Add(new IgnoreUnchangedStringForStringP2R(source.ParameterIndex));
                    }
                }
            }
        }

        /// <summary>
        /// Determines if any source of this propagation is the object itself.
        /// </summary>
        /// <returns>true only if the rule has an object source</returns>
        private static bool HasObjectSource(PropagatorRule rule)
        {
            for (var i = 0; i < rule.Sources.Length; i++)
            {
                if (rule.Sources[i].Type == DataPointerType.Object)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool AllSourcesAreStrings(PropagatorRule rule)
        {
            for (var i = 0; i < rule.Sources.Length; i++)
            {
                // An object source is a string only when the hooked class is System.String.
                if (rule.Sources[i].Type == DataPointerType.Object)
                {
                    if (rule.SigInfo.ClassType != "System.String")
                    {
                        return false;
                    }
                }

                // Sources that are neither the object nor a parameter, such as the return, do not
                // affect the result.
                if (rule.Sources[i].Type == DataPointerType.Parameter)
                {
                    if (rule.SigInfo.ParameterTypes[rule.Sources[i].ParameterIndex] != "System.String")
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
