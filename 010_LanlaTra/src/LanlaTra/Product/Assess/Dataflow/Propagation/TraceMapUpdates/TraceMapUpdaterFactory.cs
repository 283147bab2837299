/*
 * Chooses which trace map updater handles a propagator rule, checking in a fixed order. Rules
 * targeting a string array go to the multi-target updater, and rules on StringBuilder or
 * ValueStringBuilder go to the string builder updater. When both the struct dataflow and span root
 * dataflow settings are on, rules whose target is a Span or ReadOnlySpan go to the span root
 * updater. Every other rule gets the single-target updater. The updaters are injected once and
 * shared across all rules.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Utilities.Reflection;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates
{
    public class TraceMapUpdaterFactory
    {
        private readonly IConfiguration _config;
        private readonly IPropagatorTraceMapUpdater _singleTargetUpdater;
        private readonly IPropagatorTraceMapUpdater _multiTargetUpdater;
        private readonly IPropagatorTraceMapUpdater _stringBuilderUpdater;
        private readonly IPropagatorTraceMapUpdater _spanRootUpdater;

        public TraceMapUpdaterFactory(IConfiguration config,
            SinglePropagatorTraceMapUpdater singleTargetUpdater,
            MultiPropagatorTraceMapUpdater multiTargetUpdater,
            StringBuilderTraceMapUpdater stringBuilderUpdater,
            SpanRootTraceMapUpdater spanRootUpdater)
        {
            _config = config;
            _singleTargetUpdater = singleTargetUpdater;
            _multiTargetUpdater = multiTargetUpdater;
            _stringBuilderUpdater = stringBuilderUpdater;
            _spanRootUpdater = spanRootUpdater;
        }

        public IPropagatorTraceMapUpdater Create(PropagatorRule rule)
        {
            // String array ToString is now an instrumented primitive and should use the multi target updater
            if (rule.IsTargetOfType("System.String[]"))
            {
                return _multiTargetUpdater;
            }

            // The string array check comes first, so a StringBuilder rule whose target is a string
            // array still gets the multi-target updater.
            if (rule.SigInfo.ClassType == "System.Text.StringBuilder")
            {
                return _stringBuilderUpdater;
            }

            if (rule.SigInfo.ClassType == "System.Text.ValueStringBuilder")
            {
                return _stringBuilderUpdater;
            }

            bool IsSpanRootType(string typeString)
            {
                // Matches by name prefix on the type string, so a type written as
                // "System.ReadOnlySpan<System.Char>" matches, while Memory types or a bare
                // "System.Span" do not.
                return typeString.StartsWith("System.Span<") || typeString.StartsWith("System.ReadOnlySpan<");
            }

            if (_config.GetBoolValue("agent.dotnet.enable_struct_dataflow") 
                && _config.GetBoolValue("agent.dotnet.feature_flags.enable_span_root_dataflow"))
            {
                // The type checked depends on where the target points: the declaring class for
                // ThisObject, the indexed parameter type for Parameter, and the return type for
                // Return. Any other pointer type falls through to the single-target updater.
                switch (rule.Target.Type)
                {
                    case DataPointerType.ThisObject:
                        if (IsSpanRootType(rule.SigInfo.ClassType))
                        {
                            return _spanRootUpdater;
                        }

                        break;
                    case DataPointerType.Parameter:
                        if (IsSpanRootType(rule.SigInfo.ParameterTypes[rule.Target.ParameterIndex]))
                        {
                            return _spanRootUpdater;
                        }
                        break;
                    case DataPointerType.Return:
                        if (IsSpanRootType(rule.SigInfo.ReturnType))
                        {
                            return _spanRootUpdater;
                        }
                        break;
                }
            }

            return _singleTargetUpdater;
        }
    }
}
