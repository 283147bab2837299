/*
 * Builds a propagation trace for a target and drops the target from tracking when no trace
 * results. A trace from the builder is returned as a plan for the target. Without one, the target
 * is removed from the current thread's trace map and null is returned, so the object stops
 * counting as tainted after an untagged operation.
 */
using System.Collections.Specialized;
using System.Web;
using NLog;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// This updater remnoves the target object from the trace if the tag command returns null.
    /// Currently only used for NameValueCollection targets.
    /// </summary>
    public class RemoveUntaggedTargetTraceCreator : SingleTargetTraceCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;

        private static readonly ILogger Logger = NLogManager.CreateLogger(
            nameof(RemoveUntaggedTargetTraceCreator));

        public RemoveUntaggedTargetTraceCreator(PropagatorRule rule, 
                                                ITagCommand tagCommand,
                                                IPropagationTraceBuilder traceBuilder,
                                                IThreadDataContainer threadDataContainer)
            :base(rule, tagCommand, traceBuilder)
        {
            _threadDataContainer = threadDataContainer;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);

            if (trace != null)
            {
                return new TraceUpdatePlan(target, trace);
            }

            // The message is passed as a lambda, and the target's hash code is shown for
            // diagnosis. A null target shows an empty value.
            Logger.Trace(() => $"{nameof(RemoveUntaggedTargetTraceCreator)}: " +
                               $"{Rule.AssessEventTypeDescription} - No tag ranges, removing object from trace, " +
                               $"hashCode {target?.GetHashCode()}");
            
            // A null target cannot be a map key, so removal is skipped. A missing assess context
            // or trace map also skips removal.
            if (target != null)
            {
                _threadDataContainer.ThreadData.AssessContext?.TraceMap?.Remove(target);
            }

            return null;
        }
    }
}
