/*
 * Picks the trace map updater for a propagator rule, checking in order. A string array target goes
 * to the multi-target updater, and StringBuilder or ValueStringBuilder classes go to the builder
 * updater. Only when both struct dataflow settings are on does a Span or ReadOnlySpan at the
 * rule's target position go to the span updater. Every other rule gets the single-target updater.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
namespace LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates
{
	public class TraceMapUpdaterFactory
	{
		public TraceMapUpdaterFactory(IConfiguration config, SinglePropagatorTraceMapUpdater singleTargetUpdater, MultiPropagatorTraceMapUpdater multiTargetUpdater, StringBuilderTraceMapUpdater stringBuilderUpdater, SpanRootTraceMapUpdater spanRootUpdater)
		{
			this._config = config;
			this._singleTargetUpdater = singleTargetUpdater;
			this._multiTargetUpdater = multiTargetUpdater;
			this._stringBuilderUpdater = stringBuilderUpdater;
			this._spanRootUpdater = spanRootUpdater;
		}

		public IPropagatorTraceMapUpdater Create(PropagatorRule rule)
		{
			bool IsSpanRootType(string typeString)
			{
				// Matches by prefix, so any generic Span or ReadOnlySpan type name counts.
				return typeString.StartsWith("System.Span<") || typeString.StartsWith("System.ReadOnlySpan<");
			}
			if (rule.IsTargetOfType("System.String[]"))
			{
				return this._multiTargetUpdater;
			}
			if (rule.SigInfo.ClassType == "System.Text.StringBuilder")
			{
				return this._stringBuilderUpdater;
			}
			if (rule.SigInfo.ClassType == "System.Text.ValueStringBuilder")
			{
				return this._stringBuilderUpdater;
			}
			if (this._config.GetBoolValue("agent.dotnet.enable_struct_dataflow") && this._config.GetBoolValue("agent.dotnet.feature_flags.enable_span_root_dataflow"))
			{
				// The type checked follows the target: the declaring class for the receiver, the
				// declared type at the target's parameter index, or the return type. Other target
				// kinds fall through to the single-target updater.
				switch (rule.Target.Type)
				{
				case DataPointerType.ThisObject:
					if (IsSpanRootType(rule.SigInfo.ClassType))
					{
						return this._spanRootUpdater;
					}
					break;
				case DataPointerType.Parameter:
					if (IsSpanRootType(rule.SigInfo.ParameterTypes[rule.Target.ParameterIndex]))
					{
						return this._spanRootUpdater;
					}
					break;
				case DataPointerType.Return:
					if (IsSpanRootType(rule.SigInfo.ReturnType))
					{
						return this._spanRootUpdater;
					}
					break;
				}
			}
			return this._singleTargetUpdater;
		}

		private readonly IConfiguration _config;

		private readonly IPropagatorTraceMapUpdater _singleTargetUpdater;

		private readonly IPropagatorTraceMapUpdater _multiTargetUpdater;

		private readonly IPropagatorTraceMapUpdater _stringBuilderUpdater;

		private readonly IPropagatorTraceMapUpdater _spanRootUpdater;
	}
}
