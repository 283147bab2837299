/*
 * Builds propagator actions for async methods whose data exists only after a Task finishes.
 * CreatePropagatorTaskAction picks a target selector from the rule's declared return type and
 * target pointer, then assembles a PropagatorAction from a fixed set of parts: a lookup
 * precondition, a trace lookup, a creation precondition, a trace creator using the rule's tag
 * command, and a trace map updater. Each selector inspects the hooked call's returned Task and
 * yields a value only when the task ran to completion; for a pending, faulted or cancelled task it
 * returns null.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTra.Model.Trace;

namespace EvraRel.Assess.DataFlow.Propagator
{
    public static class PropagatorTaskAction
    {
        public static IDataFlowAction CreatePropagatorTaskAction(PropagatorRule propagatorRule, IConfiguration config, IAssessContext assessContext, ISnapshotCreator snapshotCreator)
        {
            // Task<String>, Task<Byte[]> and Task<Stream> need the return value as target, while a
            // plain Task needs parameter 0; any other combination leaves selectTarget null.
            SelectTargetDelegate selectTarget = null;
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.String>")
            {
                if (propagatorRule.Target.Type == DataPointerType.Return)
                {
                    selectTarget = new SelectTargetDelegate(TaskStringSelectTarget);
                }
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Byte[]>" &&
                propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTarget = new SelectTargetDelegate(TaskByteArraySelectTarget);
            }
            else if(propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.IO.Stream>" &&
                propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTarget = new SelectTargetDelegate(TaskStreamSelectTarget);
            }
            else if(propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task" &&
                propagatorRule.Target.Type == DataPointerType.Parameter && propagatorRule.Target.ParameterIndex == 0)
            {
                selectTarget = new SelectTargetDelegate(TaskSelectTarget);
            }

            if (selectTarget == null)
            {
                // Unsupported rules are logged and yield no action, which CreatePropagatorAction
                // passes back as null.
                Logging.LogWarning("CreatePropagatorTaskAction called for unsupported return type: {0}", propagatorRule.MethodSignature);
                return null;
            }

            // The tag command comes from the rule and is handed only to the trace creator.
            TagCommandFactory tagCommandFactory = new TagCommandFactory(assessContext);
            ITagCommand tagCommand = tagCommandFactory.Create(propagatorRule);
            IBeforeTraceLookupCondition lookupPreconditions = new IgnoreNullTargetCondition();
            ITraceLookup traceLookup = new NormalTraceLookup(assessContext);
            IBeforeCreateTraceCondition creatPrecondition = new EventLimitReached();
            ITraceCreator traceCreator = new NormalTraceCreator(propagatorRule, tagCommand, new PropagationTraceBuilder(assessContext, config, snapshotCreator));
            IPropagatorTraceMapUpdater traceMapUpdater = new SinglePropagatorTraceMapUpdater(assessContext);

            return new PropagatorAction(propagatorRule, selectTarget, lookupPreconditions, traceLookup, creatPrecondition, traceCreator, traceMapUpdater);
        }

        /// <summary>
        /// Reading Result cannot block, because the task must already have run to completion. On
        /// success the Task in ReturnObject is replaced by its string through the ref context, so
        /// the caller sees the string; a null or empty string selects nothing.
        /// </summary>
        public static object TaskStringSelectTarget(ref DataFlowContext context)
        {
            if(context.ReturnObject is Task<string> taskObject)
            {
                if (taskObject.IsCompleted &&
                    taskObject.Status == TaskStatus.RanToCompletion &&
                    !string.IsNullOrEmpty(taskObject.Result))
                {
                    context.ReturnObject = taskObject.Result;
                    return context.ReturnObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Same pattern as the string case: a completed Task whose Result has 0 bytes returns null
        /// and leaves ReturnObject as the Task.
        /// </summary>
        public static object TaskByteArraySelectTarget(ref DataFlowContext context)
        {
            if (context.ReturnObject is Task<byte[]> taskObject)
            {
                if (taskObject.IsCompleted &&
                    taskObject.Status == TaskStatus.RanToCompletion &&
                    taskObject.Result != null &&
                    taskObject.Result.Length > 0)
                {
                    context.ReturnObject = taskObject.Result;
                    return context.ReturnObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Only a null stream is rejected, so an empty but completed Stream is still selected and
        /// replaces the Task in ReturnObject.
        /// </summary>
        public static object TaskStreamSelectTarget(ref DataFlowContext context)
        {
            if (context.ReturnObject is Task<System.IO.Stream> taskObject)
            {
                if (taskObject.IsCompleted &&
                    taskObject.Status == TaskStatus.RanToCompletion &&
                    taskObject.Result != null)
                {
                    context.ReturnObject = taskObject.Result;
                    return context.ReturnObject;
                }
            }

            return null;
        }

        /// <summary>
        /// A plain Task has no result, so after successful completion the first argument, such as
        /// the Stream passed to CopyToAsync, is the target and ReturnObject stays unchanged.
        /// </summary>
        public static object TaskSelectTarget(ref DataFlowContext context)
        {
            if (context.ReturnObject is Task taskObject &&
                taskObject.IsCompleted &&
                taskObject.Status == TaskStatus.RanToCompletion)
            {
                return context.ParamArray[0];
            }

            return null;
        }
    }
}
