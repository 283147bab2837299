/*
 * Picks which trace-map updater a propagator rule uses, from three instances injected at
 * construction and shared by every rule that gets them.
 */
using System;
using System.Text;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates
{
    public class TraceMapUpdaterFactory
    {
        private readonly IPropagatorTraceMapUpdater singleTargetTraceMapUpdater;
        private readonly IPropagatorTraceMapUpdater multiTargetTraceMapUpdater;
        private readonly IPropagatorTraceMapUpdater stringBuilderTraceMapUpdater;

        public TraceMapUpdaterFactory(
            SinglePropagatorTraceMapUpdater singleTargetUpdater,
            MultiPropagatorTraceMapUpdater multiTargetUpdater,
            StringBuilderTraceMapUpdater stringBuilderUpdater)
        {
            this.singleTargetTraceMapUpdater = singleTargetUpdater;
            this.multiTargetTraceMapUpdater = multiTargetUpdater;
            this.stringBuilderTraceMapUpdater = stringBuilderUpdater;
        }


        public IPropagatorTraceMapUpdater Create(PropagatorRule rule)
        {
            // Checks run in order, so a rule on StringBuilder whose target is a string array still
            // gets the multi-target updater.
            if(rule.IsTargetOfType("System.String[]"))
            {
                return multiTargetTraceMapUpdater;
            }
            // The StringBuilder choice depends on the rule's declaring class, not on its target
            // type.
            if(rule.SigInfo.ClassType == "System.Text.StringBuilder")
            {
                return stringBuilderTraceMapUpdater;
            }
            // Every other rule gets the single-target updater, which never overwrites an existing
            // trace.
            return singleTargetTraceMapUpdater;
        }
    }
}
