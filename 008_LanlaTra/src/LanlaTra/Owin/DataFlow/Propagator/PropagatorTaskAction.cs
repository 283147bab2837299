/*
 * Builds propagator actions for asynchronous methods whose data exists only once a Task finishes.
 * CreatePropagatorTaskAction picks a target selector from the rule's declared return type and
 * target pointer. It then assembles a PropagatorAction from fixed lookup, creation and map-update
 * parts. Each selector, given the method's data-flow context, hands back the object to track only
 * when the returned task has already run to completion, and otherwise yields null.
 */
namespace LanlaTra.Owin.DataFlow.Propagator
{
    using Assess.DataFlow.Propagation;
    using Assess.DataFlow.Propagation.Creators;
    using Assess.DataFlow.Propagation.CreationPreconditions;
    using Assess.DataFlow.Propagation.LookupPreconditions;
    using Assess.DataFlow.Propagation.Lookups;
    using Assess.DataFlow.Propagation.TraceMapUpdates;
    using Assess.DataFlow.TagCommands;

    using Common.CommonConfig;
    using Common.Logs;
    using Common.Policy.Dataflow;

    using Model.EventCapture;

    using Sensors.DataFlow;
    using Sensors.Model;
    using System.IO;
    using System.Threading.Tasks;

    public static class PropagatorTaskAction
    {
        public static IDataFlowAction CreatePropagatorTaskAction(
            PropagatorRule propagatorRule,
            IConfig config,
            IAssessContext assessContext,
            ISnapshotCreator snapshotCreator)
        {
            // Four combinations are accepted: Task<String>, Task<Byte[]> or Task<Stream> with a
            // Return target, and plain Task with parameter 0 as target. Every other combination
            // logs a warning and returns null.
            SelectTargetDelegate selectTargetDelegate;
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.String>")
            {
                switch (propagatorRule.Target.Type)
                {
                    case DataPointerType.Return:
                        selectTargetDelegate = TaskStringSelectTarget;
                        break;
                    default:
                        Logging.LogWarning(
                            "CreatePropagatorTaskAction called for unsupported return type: {0}",
                            propagatorRule.MethodSignature);
                        return null;
                }
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Byte[]>")
            {
                if (propagatorRule.Target.Type == DataPointerType.Return)
                {
                    selectTargetDelegate = TaskByteArraySelectTarget;
                }
                else
                {
                    Logging.LogWarning(
                        "CreatePropagatorTaskAction called for unsupported return type: {0}",
                        propagatorRule.MethodSignature);
                    return null;
                }
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.IO.Stream>" && propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTargetDelegate = TaskStreamSelectTarget;
            }
            else
            {
                if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task" &&
                    propagatorRule.Target.Type == DataPointerType.Parameter &&
                    propagatorRule.Target.ParameterIndex == 0)
                {
                    selectTargetDelegate = TaskSelectTarget;
                }
                else
                {
                    Logging.LogWarning(
                        "CreatePropagatorTaskAction called for unsupported return type: {0}",
                        propagatorRule.MethodSignature);
                    return null;
                }
            }

            // The tag command is derived from the rule through the assess context and is passed
            // only to the trace creator.
            var tagCommandFactory = new TagCommandFactory(assessContext);
            var tagCommand = tagCommandFactory.Create(propagatorRule);

            // These parts are the same for every task propagator; only the rule, the selector and
            // the tag command differ.
            IBeforeTraceLookupCondition beforeTraceLookupCondition = new IgnoreNullTargetCondition();
            ITraceLookup traceLookup = new NormalTraceLookup();
            IBeforeCreateTraceCondition beforeCreateTraceCondition = new EventLimitReached();
            ITraceCreator traceCreator = new NormalTraceCreator(config, snapshotCreator, tagCommand);
            IPropagatorTraceMapUpdater propagatorMapUpdater = new SinglePropagatorTraceMapUpdater();

            return new PropagatorAction(
                propagatorRule,
                assessContext,
                selectTargetDelegate,
                beforeTraceLookupCondition,
                traceLookup,
                beforeCreateTraceCondition,
                traceCreator,
                propagatorMapUpdater);
        }

        /// <summary>
        /// Unwraps a finished Task&lt;string&gt;. A pending, faulted or cancelled task, or a null
        /// or empty result, yields null. On success the string replaces context.ReturnObject, and
        /// because context is passed by ref the caller then sees the string rather than the task.
        /// </summary>
        public static object TaskStringSelectTarget(ref DataFlowContext context)
        {
            if (context.ReturnObject is Task<string> returnTask)
            {
                if (returnTask?.IsCompleted == true)
                {
                    // Result is read only after the task reports RanToCompletion, so reading it
                    // neither blocks nor throws.
                    if (returnTask.Status == TaskStatus.RanToCompletion)
                    {
                        if (!string.IsNullOrEmpty(returnTask.Result))
                        {
                            context.ReturnObject = returnTask.Result;
                            return context.ReturnObject;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Works like the string selector but for Task&lt;byte[]&gt;; a null or zero-length array
        /// counts as nothing to track.
        /// </summary>
        public static object TaskByteArraySelectTarget(ref DataFlowContext context)
        {
            if (context.ReturnObject is Task<byte[]> returnTask)
            {
                if (returnTask?.IsCompleted == true)
                {
                    if (returnTask.Status == TaskStatus.RanToCompletion)
                    {
                        if (returnTask.Result != null && returnTask.Result.Length > 0)
                        {
                            context.ReturnObject = returnTask.Result;
                            return context.ReturnObject;
                        }
                    }
                }
            }

            return null;
        }

        public static object TaskStreamSelectTarget(ref DataFlowContext context)
        {
            if (context.ReturnObject is Task<Stream> returnTask)
            {
                if (returnTask?.IsCompleted == true)
                {
                    if (returnTask.Status == TaskStatus.RanToCompletion)
                    {
                        // Only a null stream is rejected; an empty stream is still returned
                        // because its length is never checked.
                        if (returnTask.Result != null)
                        {
                            context.ReturnObject = returnTask.Result;
                            return context.ReturnObject;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A plain Task has no result, so after successful completion the first argument is
        /// returned instead and ReturnObject stays the task. For CopyToAsync that argument is the
        /// destination stream.
        /// </summary>
        public static object TaskSelectTarget(ref DataFlowContext context)
        {
            if (context.ReturnObject is Task task &&
                task?.IsCompleted == true &&
                task.Status == TaskStatus.RanToCompletion)
            {
                return context.ParamArray[0];
            }

            return null;
        }
    }
}
