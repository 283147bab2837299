/*
 * Picks the trace map updater for a propagation rule, handing the same three instances to every
 * action it serves. The string-array check comes first, so a rule targeting string[] gets the
 * multi-target updater even on a StringBuilder method. Rules on StringBuilder get the replacing
 * updater, and all other rules keep the first trace a target receives.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Telemetry;
using LanlaTra.Actions;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class TraceMapUpdaterFactory
    {
        private readonly IPropagatorTraceMapUpdater _singleTargetUpdater;
        private readonly IPropagatorTraceMapUpdater _multiTargetUpdater;
        private readonly IPropagatorTraceMapUpdater _stringBuilderUpdater;

        public TraceMapUpdaterFactory(
            SinglePropagatorTraceMapUpdater singleTargetUpdater, 
            MultiPropagatorTraceMapUpdater multiTargetUpdater, 
            StringBuilderTraceMapUpdater stringBuilderUpdater)
        {
            _singleTargetUpdater = singleTargetUpdater;
            _multiTargetUpdater = multiTargetUpdater;
            _stringBuilderUpdater = stringBuilderUpdater;
        }

        public IPropagatorTraceMapUpdater Create(PropagatorRule rule)
        {
            if (rule.IsTargetOfType(typeof(string[]).FullName))
            {
                return _multiTargetUpdater;
            }
            // This is an exact, case-sensitive comparison on the full class name.
            if (rule.SigInfo.ClassType == "System.Text.StringBuilder")
            {
                return _stringBuilderUpdater;
            }
            return _singleTargetUpdater;
        }
    }
}
