using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Factory to decide what <see cref="IBeforeTraceLookupCondition"/> to use for a given rule.
    /// In the event more than one condition is required, a composite is returned.
    /// </summary>
    public class LookupPreconditionFactory
    {
        private static readonly IBeforeTraceLookupCondition CancelOnFalseBoolReturnCondition;
        private static readonly IBeforeTraceLookupCondition IgnoreNullTargetCondition;
        private static readonly IBeforeTraceLookupCondition IgnoreNullOrEmptyCondition;
        private static readonly IBeforeTraceLookupCondition IgnoreUnchangedO2RCondition;
        private static readonly IBeforeTraceLookupCondition IgnoreInvalidStringArrayCondition;

        private readonly IConfiguration _config;
        private readonly PropagationEventLimitLookupCondition _propagationEventLimitLookupCondition;
        private readonly IgnoreInternedStringHeuristic _ignoreInternedCondition;
        private readonly SpanCtorArrayPrecondition _spanCtorArrayPrecondition;

        /// <summary>
        /// These conditions hold no state, so one shared instance of each serves every rule.
        /// </summary>
        static LookupPreconditionFactory()
        {
            CancelOnFalseBoolReturnCondition = new CancelOnFalseBoolReturn();
            IgnoreNullTargetCondition = new IgnoreNullTargetCondition();
            IgnoreNullOrEmptyCondition = new IgnoreNullOrEmptyTargetCondition();
            IgnoreUnchangedO2RCondition = new IgnoreUnchangedStringForStringO2R();
            IgnoreInvalidStringArrayCondition = new IgnoreStringArrayWithOnlyInvalidElements();
        }

        public LookupPreconditionFactory(
            IConfiguration config,  
            PropagationEventLimitLookupCondition propagationEventLimitLookupCondition,
            IgnoreInternedStringHeuristic ignoreInternedCondition,
            SpanCtorArrayPrecondition spanCtorArrayPrecondition)
        {
            _config = config;
            _propagationEventLimitLookupCondition = propagationEventLimitLookupCondition;
            _ignoreInternedCondition = ignoreInternedCondition;
            _spanCtorArrayPrecondition = spanCtorArrayPrecondition;
        }

        /// <summary>
        /// Creates a before trace lookup condition using the specified rule
        /// </summary>
        /// <param name="rule">Rule to use in creating a trace lookups.</param>
        /// <returns>Condition to use on the upcoming trace lookup.</returns>
        public IBeforeTraceLookupCondition Create(PropagatorRule rule)
        {
            // The event limit check is always first, so once the limit is passed no later check
            // runs.
            var conditions = new List<IBeforeTraceLookupCondition>();
            conditions.Add(_propagationEventLimitLookupCondition);
            // The three target branches exclude each other: strings, string arrays, and everything
            // else, which gets only the null check.
            if (rule.IsTargetOfType("System.String"))
            {
                conditions.Add(IgnoreNullOrEmptyCondition);

                if (rule.SigInfo.ClassType == "System.String")
                {
                    if (HasThisObjectAsSource(rule))
                    {
                        conditions.Add(IgnoreUnchangedO2RCondition);
                    }
                }

                AddIgnoreUnchangedStringForParameters(conditions, rule);

                // Added last among the string checks so the cheaper reference and empty checks can
                // cancel first.
                conditions.Add(_ignoreInternedCondition);
            }
            else if (rule.IsTargetOfType("System.String[]"))
            {
                conditions.Add(IgnoreInvalidStringArrayCondition);
            }
            else
            {
                conditions.Add(IgnoreNullTargetCondition);
            }

            // Added for any target type, but only when every object or parameter source is typed
            // as a string.
            if (HasOnlyStringSources(rule))
            {
                conditions.Add(new IgnoreEmptyStringSourceCondition(rule.Sources));
            }

            // PR 3954: never add trace for boolean propagators (only want one-way DF)
            if (rule.MethodSignature == "System.Boolean System.Span<T>.TryCopyTo(System.Span<T>)"
                || rule.MethodSignature == "System.Boolean System.ReadOnlySpan<T>.TryCopyTo(System.Span<T>)"
                || rule.MethodSignature == "System.Boolean System.Memory<T>.TryCopyTo(System.Memory<T>)"
                || rule.MethodSignature == "System.Boolean System.ReadOnlyMemory<T>.TryCopyTo(System.Memory<T>)"
                || rule.MethodSignature == "System.Boolean System.Text.ValueStringBuilder.TryCopyTo(System.Span<System.Char>,out System.Int32)"
                // this propagator normally does not need to be guarded by the below condition.
                // However it is being done because we found that in the scenario of dotnet/efcore,
                // this signature was being called as a part of the process of Span copies
                // In that scenario it would be true/false, and we *think* because we were going from span -> span,
                // then it would be in an infinite cycle of calling TryCopy(span) -> TryCopy(string) -> TryCopy(span) -> ...
                || rule.MethodSignature == "System.Boolean System.String.TryCopyTo(System.Span<System.Char>)")
            {
                // Added for Boolean TryCopyTo methods so that a false return cancels the event.
                conditions.Add(CancelOnFalseBoolReturnCondition);
            }
            
            // Both flags must be on; otherwise the span constructor check is never added.
            if (_config.GetBoolValue("agent.dotnet.enable_struct_dataflow") && 
                _config.GetBoolValue("agent.dotnet.feature_flags.enable_span_root_dataflow"))
            {
                if (rule.MethodSignature.StartsWith("void System.Span<T>..ctor(T[]"))
                {
                    conditions.Add(_spanCtorArrayPrecondition);
                }
            }

            // A single condition is always just the event limit check, returned directly to avoid
            // the composite wrapper.
            if (conditions.Count == 1)
            {
                return conditions[0];
            }

            IBeforeTraceLookupCondition condition = new CompositeBeforeTraceLookupCondition(conditions);
            return condition;
        }

        /// <summary>
        /// Adds a condition to ignore propagation events for propagation rules with signature similar to
        /// <code>
        /// string.Method(string) -> string
        /// </code>
        /// This condition is necessary because string[] -> string passes are known to generate a log of invalid
        /// traces. This condition is a heuristic for ignoring these events.
        /// </summary>
        /// <param name="conditions">Set of conditions to grow if condition is necessary for this rule.</param>
        /// <param name="rule">Rule currently being evaluated.</param>
        private static void AddIgnoreUnchangedStringForParameters(
            List<IBeforeTraceLookupCondition> conditions, 
            PropagatorRule rule)
        {
            // Only applies to rules whose target is the return value and whose method returns a
            // string.
            if (rule.Target.Type != DataPointerType.Return || rule.SigInfo.ReturnType != "System.String")
            {
                return;
            }
            var sources = rule.Sources;
            for (var i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                // Indexes the parameter type list with the source's index, which must lie within
                // the method's parameters.
                if (source.Type != DataPointerType.Parameter 
                    || rule.SigInfo.ParameterTypes[source.ParameterIndex] != "System.String")
                {
                    continue;
                }
                // One condition is added per string parameter source; any one matching the return
                // cancels the event.
                conditions.Add(new IgnoreUnchangedStringForStringP2R(source.ParameterIndex));
            }
        }

        private static bool HasThisObjectAsSource(PropagatorRule rule)
        {
            for (int i = 0; i < rule.Sources.Length; i++)
            {
                if (rule.Sources[i].Type == DataPointerType.Object)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HasOnlyStringSources(PropagatorRule rule)
        {
            for (var i = 0; i < rule.Sources.Length; i++)
            {
                var source = rule.Sources[i];
                var sourceType = source.Type;
                // Source kinds other than object and parameter, such as the return value, do not
                // affect the result.
                switch (sourceType)
                {
                    case DataPointerType.Object:
                        if (rule.SigInfo.ClassType != "System.String")
                        {
                            return false;
                        }
                        break;
                    case DataPointerType.Parameter:
                        if (rule.SigInfo.ParameterTypes[source.ParameterIndex] != "System.String")
                        {
                            return false;
                        }
                        break;
                }
            }
            // A rule with no sources counts as having only string sources.
            return true;
        }
    }
}
