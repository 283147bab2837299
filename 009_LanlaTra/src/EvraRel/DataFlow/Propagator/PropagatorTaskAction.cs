using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using System.IO;
using System.Threading.Tasks;
using TagCommandFactory = LanlaTra.Assess.DataFlow.TagCommands.TagCommandFactory;

namespace EvraRel.DataFlow.Propagator
{
    /// <summary>
    /// Static class used to create IDataFlowActions for 
    /// Async/Task<string>/Task<byte[]>/Task<Stream> _ReadAsStringAsync
    /// These methods are NOT instrumented from rule file, the only fortunate thing is
    /// the return type - has to be ReturnType - and the you have enough information
    /// to get the variable out like:
    ///
    /// Task<string> task = m.ReturnObject as Task<string>
    /// task.Result will contain the final return value of the task
    ///
    /// </summary>
    public static class PropagatorTaskAction
    {
        /// <summary>
        /// Methods like HttpContent.ReadAsStringAsync return Task<String>.  They are instrumented like returnToOne,
        /// since we need a snapshot of the string when the return value is still incomplete, but should
        /// be able to implement the same functionality by also adding an enddown group to this rule.
        /// Then the later End function will need to check if the task is completed yet and wait for it
        /// </summary>
        public static IDataFlowAction CreatePropagatorTaskAction(PropagatorRule propagatorRule, IConfig config, IAssessContext assessContext, ISnapshotCreator snapshotCreator)
        {
            // Stays null unless both the return type and the target pointer match a supported
            // shape; the null check below then rejects the rule.
            SelectTargetDelegate evaluator = null;

            // Since Async calls use generic namespaces, we can't "match" the sig information due to name being truncated. For example,
            // the target type is only reported as System.Threading.Tasks.Task.. So we convert the target in the
            // policy file into its appropriate object by using the stored return type that IS fully defined.
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.String>")
            {
                if (propagatorRule.Target.Type == DataPointerType.Return)
                {
                    evaluator = TaskStringSelectTarget;
                }
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Byte[]>")
            {
                if (propagatorRule.Target.Type == DataPointerType.Return)
                {
                    evaluator = TaskByteArraySelectTarget;
                }
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.IO.Stream>")
            {
                if (propagatorRule.Target.Type == DataPointerType.Return)
                {
                    evaluator = TaskStreamSelectTarget;
                }
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task")
            {
                // Not currently instrumented, but this handles copyToAsyncStream
                if (propagatorRule.Target.Type == DataPointerType.Parameter && propagatorRule.Target.ParameterIndex == 0)
                {
                    evaluator = TaskSelectTarget;
                }
            }

            if (evaluator == null)
            {
                // Returning null lets the caller skip the rule rather than install a propagator
                // that could never select a target.
                Logging.LogWarning("CreatePropagatorTaskAction called for unsupported return type: {0}", propagatorRule.MethodSignature);
                return null;
            }

            var tagCommandFactory = new TagCommandFactory(assessContext);
            var tagCommand = tagCommandFactory.Create(propagatorRule);
            IBeforeTraceLookupCondition lookupCondition = new IgnoreNullTargetCondition();
            ITraceLookup traceLookup = new NormalTraceLookup(assessContext);
            IBeforeCreateTraceCondition createCondition = new EventLimitReached();
                    
            var propagationTraceBuilder = new PropagationTraceBuilder(assessContext, config, snapshotCreator);
            var traceCreator = new NormalTraceCreator(
                                                    propagatorRule, 
                                                    tagCommand, 
                                                    propagationTraceBuilder);
            var traceMapUpdater = new SinglePropagatorTraceMapUpdater(assessContext);

            return new PropagatorAction(
                                    propagatorRule, 
                                    evaluator, 
                                    lookupCondition, 
                                    traceLookup,
                                    createCondition,
                                    traceCreator,
                                    traceMapUpdater);
        }

        /// <summary>
        /// Replaces the task in ReturnObject with its string result so later steps see the value;
        /// returns null while the task is unfinished, faulted, cancelled, or when the result is
        /// empty.
        /// </summary>
        public static object TaskStringSelectTarget(ref DataFlowContext context)
        {
            var task = context.ReturnObject as Task<string>;
            if (task != null)
            {
                // implicit else - continue this flow, some reason the task hasn't finished yet
                if (task.IsCompleted && task.Status == TaskStatus.RanToCompletion &&
                    !string.IsNullOrEmpty(task.Result))
                {
                    // Assign the return value of the task as the return value of our rule like:
                    // Task<string> t = (something)
                    // string s = t.Result (happens to be set here)
                    // return t; <- we set ReturnObject to Result, so AfterExecute will return result not task
                    context.ReturnObject = task.Result;
                    return context.ReturnObject;
                }
            }

            return null;
        }

        /// <summary>
        /// As for strings: a completed task with a non-empty array replaces ReturnObject; a
        /// zero-length array gives null.
        /// </summary>
        public static object TaskByteArraySelectTarget(ref DataFlowContext context)
        {
            var task = context.ReturnObject as Task<byte[]>;
            if (task != null)
            {
                // implicit else - continue this flow, some reason the task hasn't finished yet
                if (task.IsCompleted && task.Status == TaskStatus.RanToCompletion &&
                    task.Result != null && task.Result.Length > 0)
                {
                    context.ReturnObject = task.Result;
                    return context.ReturnObject;
                }
            }

            return null;
        }

        /// <summary>
        /// An empty stream is still accepted; only a null result is rejected.
        /// </summary>
        public static object TaskStreamSelectTarget(ref DataFlowContext context)
        {
            var task = context.ReturnObject as Task<Stream>;
            if (task != null)
            {
                // implicit else - continue this flow, some reason the task hasn't finished yet
                if (task.IsCompleted && task.Status == TaskStatus.RanToCompletion &&
                    task.Result != null)
                {
                    context.ReturnObject = task.Result;
                    return context.ReturnObject;
                }
            }
            return null;
        }

        /// <summary>
        /// The task itself is left in ReturnObject; only the target is parameter 0, after
        /// successful completion.
        /// </summary>
        public static object TaskSelectTarget(ref DataFlowContext context)
        {
            var task = context.ReturnObject as Task;
            if (task != null)
            {
                // implicit else - continue this flow, some reason the task hasn't finished yet
                if (task.IsCompleted && task.Status == TaskStatus.RanToCompletion)
                {
                    return context.ParamArray[0];
                }
            }
            return null;
        }
    }
}
