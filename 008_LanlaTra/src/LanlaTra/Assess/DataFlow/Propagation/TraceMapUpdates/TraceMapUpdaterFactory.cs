/*
 * Chooses which of three injected trace map updaters a propagator rule uses, and hands out the
 * same instances for every rule. Checks run in order: a System.String[] target gets the
 * multi-target updater, even on a StringBuilder method. Next, System.Text.StringBuilder and
 * System.Text.ValueStringBuilder both get the StringBuilder updater. Every other class gets the
 * single-target updater.
 */
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
	public class TraceMapUpdaterFactory
	{
		private readonly IPropagatorTraceMapUpdater _singleTargetUpdater;

		private readonly IPropagatorTraceMapUpdater _multiTargetUpdater;

		private readonly IPropagatorTraceMapUpdater _stringBuilderUpdater;

		public TraceMapUpdaterFactory(SinglePropagatorTraceMapUpdater singleTargetUpdater, MultiPropagatorTraceMapUpdater multiTargetUpdater, StringBuilderTraceMapUpdater stringBuilderUpdater)
		{
			_singleTargetUpdater = singleTargetUpdater;
			_multiTargetUpdater = multiTargetUpdater;
			_stringBuilderUpdater = stringBuilderUpdater;
		}

		public IPropagatorTraceMapUpdater Create(PropagatorRule rule)
		{
			if (rule.IsTargetOfType("System.String[]"))
			{
				return _multiTargetUpdater;
			}
			if (rule.SigInfo.ClassType == "System.Text.StringBuilder")
			{
				return _stringBuilderUpdater;
			}
			if (rule.SigInfo.ClassType != "System.Text.ValueStringBuilder")
			{
				return _singleTargetUpdater;
			}
			return _stringBuilderUpdater;
		}
	}
}
