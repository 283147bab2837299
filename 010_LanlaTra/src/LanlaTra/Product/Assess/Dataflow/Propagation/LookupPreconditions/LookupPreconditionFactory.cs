/*
 * Builds the precondition that gates trace lookup for one propagator rule. Every rule starts with
 * the shared event-limit check, then gets checks chosen by target type: string targets get
 * null-or-empty, unchanged-instance, unchanged-parameter and interning checks, string-array
 * targets the all-invalid-elements check, anything else the null-target check. Rules with only
 * string sources add an empty-source check, the listed TryCopyTo signatures a false-return check,
 * and Span array constructors a span check when two config flags are on. The list is wrapped in a
 * composite that stops at the first cancelling condition.
 */
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    public class LookupPreconditionFactory
    {
        /// <summary>
        /// Stateless conditions shared by every rule; conditions that depend on rule data are
        /// created per call instead.
        /// </summary>
        private static readonly IBeforeTraceLookupCondition CancelOnFalseBoolReturnCondition = new CancelOnFalseBoolReturn();
        private static readonly IBeforeTraceLookupCondition IgnoreNullTargetCondition = new IgnoreNullTargetCondition();
        private static readonly IBeforeTraceLookupCondition IgnoreNullOrEmptyCondition = new IgnoreNullOrEmptyTargetCondition();
        private static readonly IBeforeTraceLookupCondition IgnoreUnchangedO2RCondition = new IgnoreUnchangedStringForStringO2R();
        private static readonly IBeforeTraceLookupCondition IgnoreInvalidStringArrayCondition = new IgnoreStringArrayWithOnlyInvalidElements();

        private readonly IConfiguration _config;
        /// <summary>
        /// Injected conditions, reused as the same instance in every list that includes them.
        /// </summary>
        private readonly PropagationEventLimitLookupCondition _propagationEventLimitLookupCondition;
        private readonly IgnoreInternedStringHeuristic _ignoreInternedCondition;
        private readonly SpanCtorArrayPrecondition _spanCtorArrayPrecondition;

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

        public IBeforeTraceLookupCondition Create(PropagatorRule rule)
        {
            var conditions = new List<IBeforeTraceLookupCondition>();

            // Added first, so the per-request event limit is checked before any type-specific
            // condition.
            conditions.Add(_propagationEventLimitLookupCondition);

            if (rule.IsTargetOfType("System.String"))
            {
                conditions.Add(LookupPreconditionFactory.IgnoreNullOrEmptyCondition);
                // Only added when the declaring class is String and the instance is a source,
                // matching the instance-to-return comparison that condition makes.
                if (rule.SigInfo.ClassType == "System.String" && HasThisObjectAsSource(rule))
                {
                    conditions.Add(LookupPreconditionFactory.IgnoreUnchangedO2RCondition);
                }
                AddIgnoreUnchangedStringForParameters(conditions, rule);
                
                // The interning heuristic comes last in the string branch, after the null, empty
                // and reference checks.
                conditions.Add(_ignoreInternedCondition);
            }
            else if (rule.IsTargetOfType("System.String[]"))
            {
                conditions.Add(LookupPreconditionFactory.IgnoreInvalidStringArrayCondition);
            }
            else
            {
                conditions.Add(LookupPreconditionFactory.IgnoreNullTargetCondition);
            }

            // Return-value and other source kinds don't affect this test, and a rule with no
            // sources passes it.
            if (HasOnlyStringSources(rule))
            {
                // Built per rule because it holds that rule's own source pointers.
                conditions.Add(new IgnoreEmptyStringSourceCondition(rule.Sources));
            }
            
            // Exact string comparison against full signatures, so any difference in formatting or
            // parameter list means the false-return check is not added.
            if (
                   rule.MethodSignature == "System.Boolean System.Span<T>.TryCopyTo(System.Span<T>)"
                || rule.MethodSignature == "System.Boolean System.ReadOnlySpan<T>.TryCopyTo(System.Span<T>)"
                || rule.MethodSignature == "System.Boolean System.Memory<T>.TryCopyTo(System.Memory<T>)"
                || rule.MethodSignature == "System.Boolean System.ReadOnlyMemory<T>.TryCopyTo(System.Memory<T>)"
                || rule.MethodSignature == "System.Boolean System.Text.ValueStringBuilder.TryCopyTo(System.Span<System.Char>,out System.Int32)"
                || rule.MethodSignature == "System.Boolean System.String.TryCopyTo(System.Span<System.Char>)")
            {
                conditions.Add(CancelOnFalseBoolReturnCondition);
            }

            // The prefix match covers each Span<T> constructor overload whose first parameter is
            // T[], and both configuration flags must be true.
            if (_config.GetBoolValue("agent.dotnet.enable_struct_dataflow") 
                && _config.GetBoolValue("agent.dotnet.feature_flags.enable_span_root_dataflow")
                && rule.MethodSignature.StartsWith("void System.Span<T>..ctor(T[]"))
            {
                conditions.Add(_spanCtorArrayPrecondition);
            }

            if (conditions.Count == 1)
            {
                return conditions[0];
            }

            return new CompositeBeforeTraceLookupCondition(conditions);
        }

        /// <summary>
        /// Adds one unchanged-parameter check per string parameter source, only when the target is
        /// the return value and the return type is String; for sources P0 and P1 of a (String,
        /// Int32) method returning String, only index 0 gets a check.
        /// </summary>
        private static void AddIgnoreUnchangedStringForParameters(List<IBeforeTraceLookupCondition> conditions
            , PropagatorRule rule)
        {
            if (rule.Target.Type != DataPointerType.Return)
            {
                // Omit this for type void because we expect the argument or instance to change.
                return;
            }
            if (rule.SigInfo.ReturnType != "System.String")
            {
                return;
            }
            
            for (int i = 0; i < rule.Sources.Length; i++)
            {
                var source = rule.Sources[i];
                if (source.Type != DataPointerType.Parameter)
                {
                    continue;
                }
                // ParameterTypes is indexed by the source's ParameterIndex, the same position the
                // created condition later reads from ParamArray.
                if (rule.SigInfo.ParameterTypes[source.ParameterIndex] != "System.String")
                {
                    continue;
                }
                conditions.Add(new IgnoreUnchangedStringForStringP2R(source.ParameterIndex));
            }
        }
        
        /// <summary>
        /// True when any source points at the instance the method was called on.
        /// </summary>
        private static bool HasThisObjectAsSource(PropagatorRule rule)
        {
            for (var i = 0; i < rule.Sources.Length; i++)
            {
                if (rule.Sources[i].Type == DataPointerType.ThisObject)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fails on a ThisObject source unless the declaring class is String, or on a parameter
        /// source whose declared type is not String; the first mismatch returns false.
        /// </summary>
        private static bool HasOnlyStringSources(PropagatorRule rule)
        {
            for (var i = 0; i < rule.Sources.Length; i++)
            {
                var source = rule.Sources[i];
                if (source.Type == DataPointerType.ThisObject
                    && rule.SigInfo.ClassType != "System.String")
                {
                    return false;
                }

                if (source.Type == DataPointerType.Parameter
                    && rule.SigInfo.ParameterTypes[source.ParameterIndex] != "System.String")
                {
                    return false;
                }
            }

            return true;
        }
    }
}
