/*
 * Builds a propagator action for methods that return a Task. It picks a target-selection delegate
 * from the rule's exact return type string and target kind. It then wires the standard pipeline:
 * null-target lookup precondition, normal lookup, event-limit creation precondition, normal
 * creator, always-update precondition and single-propagator map updater. Each selector yields a
 * target only when the task has already run to completion. Result-bearing selectors also unwrap
 * the result and write it into the context's ReturnObject, so later stages see the value instead
 * of the Task. Unsupported combinations log a warning and return null.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using NLog;


namespace LanlaTra.Assess.DataFlow.Propagation
{
    public static class PropagatorTaskAction
    {
        public static IDataFlowAction CreatePropagatorTaskAction(
            PropagatorRule propagatorRule,
            IAssessContext assessContext,
            IPropagationTraceBuilder traceBuilder)
        {
            SelectTargetDelegate selectTargetDelegate;
            // Return types are compared as exact strings, so a rule written with a different
            // spelling of the same type falls through to the unsupported branch.
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.String>" &&
                propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTargetDelegate = TaskStringSelectTarget;
            } else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Byte[]>" &&
                       propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTargetDelegate = TaskByteArraySelectTarget;
            } else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.IO.Stream>" &&
                       propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTargetDelegate = TaskStreamSelectTarget;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Int32>" &&
                     propagatorRule.Target.Type == DataPointerType.Parameter &&
                     propagatorRule.Target.ParameterIndex == 0)
            {
                selectTargetDelegate = TaskSelectTargetFirstParameter;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task" &&
                     propagatorRule.Target.Type == DataPointerType.Parameter &&
                     propagatorRule.Target.ParameterIndex == 0)
            {
                selectTargetDelegate = TaskSelectTargetFirstParameter;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task" &&
                     propagatorRule.Target.Type == DataPointerType.This)
            {
                selectTargetDelegate = TaskSelectTargetThisObject;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Collections.Specialized.NameValueCollection>" &&
                     propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTargetDelegate = TaskNameValueCollectionSelectTarget;
            } 
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Object>" &&
                     propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTargetDelegate = TaskNameObjectSelectTarget;
            }
            else
            {
                // The exception is thrown and caught locally only so the warning is logged with an
                // exception object; callers receive null and must handle it.
                try
                {
                    throw new UnhandledPropagatorTaskException("Unexpected Task type for: " + propagatorRule.ActionId);
                }
                catch (UnhandledPropagatorTaskException e)
                {
                    var message = "CreatePropagatorTaskAction called for unsupported return type: " + propagatorRule.SigInfo.ReturnType + ", signature: " + propagatorRule.MethodSignature;
                    Logging.GlobalLogger.Warn(e, message);
                    return null;
                }
            }

            var tagCommandFactory = new TagCommandFactory(assessContext);
            var tagCommands = tagCommandFactory.Create(propagatorRule);

            var lookupPreconditions = new Propagation.LookupPreconditions.IgnoreNullTargetCondition();
            var traceLookup = new Propagation.Lookups.NormalTraceLookup(assessContext);
            var createPreconditions = new Propagation.CreationPreconditions.EventLimitReached();
            var traceCreator = new NormalTraceCreator(propagatorRule, tagCommands, traceBuilder);
            var updatePrecondition = new Propagation.UpdatePreconditions.AlwaysUpdatePrecondition();
            var traceMapUpdater = new SinglePropagatorTraceMapUpdater(assessContext);

            return new PropagatorAction(
                propagatorRule,
                selectTargetDelegate,
                lookupPreconditions,
                traceLookup,
                createPreconditions,
                traceCreator,
                updatePrecondition,
                traceMapUpdater);
        }

        /// <summary>
        /// Matches only when the object's type is exactly Task&lt;T&gt;, so a Task&lt;string&gt; is
        /// not a Task&lt;object&gt;. Checking RanToCompletion first means reading Result neither
        /// blocks nor throws; faulted, canceled or pending tasks yield false with a default result.
        /// </summary>
        private static bool TryResolveTask<T>(object taskObj, out T result)
        {
            if (taskObj is Task<T> taskString &&
                taskString.IsCompleted &&
                taskString.Status == TaskStatus.RanToCompletion)
            {
                result = taskString.Result;
                return true;
            }

            result = default(T);
            return false;
        }

        private static object TaskStringSelectTarget(ref DataFlowContext context)
        {
            // An empty or null string result yields no target, and ReturnObject is left holding
            // the Task.
            if (TryResolveTask(context.ReturnObject, out string result) &&
                string.IsNullOrEmpty(result) == false)
            {
                // Because context is passed by ref, overwriting ReturnObject replaces the Task
                // with its string for every later step of this action.
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }

        private static object TaskByteArraySelectTarget(ref DataFlowContext context)
        {
            // A null or zero-length array yields no target.
            if (TryResolveTask(context.ReturnObject, out byte[] result) &&
                result != null &&
                result.Length > 0)
            {
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }

        private static object TaskStreamSelectTarget(ref DataFlowContext context)
        {
            if (TryResolveTask(context.ReturnObject, out Stream result) &&
                result != null)
            {
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }

        private static object TaskSelectTargetFirstParameter(ref DataFlowContext context)
        {
            if (context.ReturnObject is Task task &&
                task.IsCompleted &&
                task.Status == TaskStatus.RanToCompletion)
            {
                // Returns the first argument once the task has completed, without checking what
                // the task produced.
                return context.ParamArray[0];
            }

            return null;
        }

        private static object TaskSelectTargetThisObject(ref DataFlowContext context)
        {
            if (context.ReturnObject is Task task &&
                task.IsCompleted &&
                task.Status == TaskStatus.RanToCompletion)
            {
                // Returns the instance the method was called on once its task has completed.
                return context.ThisObject;
            }

            return null;
        }

        private static object TaskNameValueCollectionSelectTarget(ref DataFlowContext context)
        {
            if (TryResolveTask(context.ReturnObject, out NameValueCollection result) && result != null)
            {
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }

        private static object TaskNameObjectSelectTarget(ref DataFlowContext context)
        {
            // Only a Task<object> with a non-null result is unwrapped; tasks of other result types
            // are not matched here.
            if (TryResolveTask(context.ReturnObject, out object result) && result != null)
            {
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }
    }
}
