using System.Collections.Generic;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class LookupPreconditionFactory
    {
        /// <summary>
        /// In this class we will define lookup conditions for
        /// particular rules and methods to optimize performance.
        /// Caching for any invariant condition that can be
        /// decided ahead of time rather than at run time.
        /// </summary>
        /// <remarks>
        /// For instance a rule with a target of a String can be reduced
        /// to not ignore null objects in the lookup, because they can
        /// know ahead of time that a String would never exist as a null.
        /// </remarks>
        private static readonly IBeforeTraceLookupCondition _ignoreNullTargetCondition = new IgnoreNullTargetCondition();
        private static readonly IBeforeTraceLookupCondition _ignoreNullOrEmptyCondition = new IgnoreNullOrEmptyTargetCondition();
        private static readonly IBeforeTraceLookupCondition _ignoreUnchangedO2RCondition = new IgnoreUnchangedStringForStringO2R();
        private static readonly IBeforeTraceLookupCondition _ignoreInternedCondition = new IgnoreInternedStringHeuristic();
        private static readonly IBeforeTraceLookupCondition _ignoreInvalidStringArrayCondition = new IgnoreStringArrayWithOnlyInvalidElements();

        /// <summary>
        /// String targets add the null-or-empty check first, then the unchanged-this check, the
        /// unchanged-parameter checks, and finally the interned heuristic. The order matters
        /// because the composite stops at the first cancel.
        /// </summary>
        public IBeforeTraceLookupCondition Create(PropagatorRule rule)
        {
            var conditions = new List<IBeforeTraceLookupCondition>();
            if (rule.IsTargetOfType("System.String"))
            {
                conditions.Add(_ignoreNullOrEmptyCondition);
                if (rule.SigInfo.ClassType == "System.String")
                {
                    if (HasThisObjectAsSource(rule))
                    {
                        conditions.Add(_ignoreUnchangedO2RCondition);
                    }
                }
                AddIgnoreUnchangedStringForParameters(conditions, rule);
                conditions.Add(_ignoreInternedCondition);
            }
            else if (rule.IsTargetOfType("System.String[]"))
            {
                conditions.Add(_ignoreInvalidStringArrayCondition);
            }
            else
            {
                conditions.Add(_ignoreNullTargetCondition);
            }

            // The empty-source check is added for every target kind, but only when no source is a
            // non-string parameter or a this of a non-string class.
            if (HasOnlyStringSources(rule))
            {
                conditions.Add(new IgnoreEmptyStringSourceCondition(rule.Sources));
            }

            // A single condition is returned directly to skip the composite's loop.
            if (conditions.Count == 1)
            {
                return conditions[0];
            }
            IBeforeTraceLookupCondition lookup = new CompositeBeforeTraceLookupCondition(conditions);
            return lookup;
        }

        private static void AddIgnoreUnchangedStringForParameters(List<IBeforeTraceLookupCondition> conditions, PropagatorRule rule)
        {
            // Only rules whose target is the return value of a method declared to return string
            // qualify.
            if (rule.Target.Type != DataPointerType.Return || rule.SigInfo.ReturnType != "System.String")
            {
                // Only care about un modified results being returned
                return;
            }
            for (var j = 0; j < rule.Sources.Length; j++)
            {
                var source = rule.Sources[j];
                if (source.Type != DataPointerType.Parameter)
                {
                    continue; // Only interested if an argument was the source
                }

                // Assumes every parameter source index is within ParameterTypes.
                if (rule.SigInfo.ParameterTypes[source.ParameterIndex] == "System.String") // The parameter was a string 
                {
                    // Only a string can be interned and interning actually occurs in a parameter
                    conditions.Add(new IgnoreUnchangedStringForStringP2R(source.ParameterIndex));
                }
            }
        }

        private static bool HasThisObjectAsSource(PropagatorRule rule)
        {
            for (var j = 0; j < rule.Sources.Length; j++)
            {
                if (rule.Sources[j].Type == DataPointerType.This)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sources that are neither This nor Parameter do not disqualify the rule, so a rule with
        /// no sources counts as all-string.
        /// </summary>
        private static bool HasOnlyStringSources(PropagatorRule rule)
        {
            for (var j = 0; j < rule.Sources.Length; j++)
            {
                var source = rule.Sources[j];
                if (source.Type == DataPointerType.This)
                {
                    if (rule.SigInfo.ClassType != "System.String")
                    {
                        return false;
                    }
                }
                else if (source.Type == DataPointerType.Parameter)
                {
                    if (rule.SigInfo.ParameterTypes[source.ParameterIndex] != "System.String")
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
