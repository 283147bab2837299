/*
 * Builds the propagation action for rules whose instrumented method returns a Task. It picks a
 * target selector from the rule's return-type string and target kind, then wires fixed lookup,
 * creation and map-update steps into a PropagatorAction. When the action runs, each selector
 * yields a target only after the returned task has completed successfully. Selectors that read the
 * task's result also swap the context's return object for that result, so later steps see the
 * value instead of the Task. Unsupported combinations log a warning and yield null. The exception
 * type used for that warning is declared here too.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Propagation
{
    /// <summary>
    /// For convenience and code re-use, we have special rules to handle <see cref="Task" />.
    ///
    /// Most methods return a <see cref="Task" /> without the type registered. This is
    /// impractical to track with our delayed results. Instead we re-use several of the
    /// <see cref="PropagatorRule" /> types, and install a completion action that will update
    /// the trace.
    ///
    /// The reason this is on a per-rule type is that some Tasks return values and some don't.
    /// There may also be conditions where each type has to be handled differently.
    /// </summary>
    public static class PropagatorTaskAction
    {
        /// <summary>
        /// Used only to log the warning for an unsupported return type and target combination.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PropagatorTaskAction));

        public static IDataflowAction CreatePropagatorTaskAction(
            PropagatorRule propagatorRule,
            IThreadDataContainer threadDataContainer,
            IPropagationTraceBuilder traceBuilder,
            IConfiguration config
        )
        {
            // based on return type and rule type (which comes from signature), we'll need
            // to do something different for each Task resolution.
            // this is ugly and repetitive, but does decouple a lot.
            //
            // as new Task-returning methods are added, we will need new action types here
            // and to configure for them.

            var oldPolicyTaskMethodDetected = propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.String>";

            // Of these pipeline parts, only selectTarget depends on the rule. Every supported
            // combination gets the same lookup, creation and map-update steps below.
            IBeforeTraceLookupCondition lookupPrecondition;
            ITraceLookup lookup;
            IBeforeCreateTraceCondition beforeCreatePrecondition;
            ITraceCreator traceCreator;
            IPropagatorTraceMapUpdater propagatorMapUpdater;
            SelectTargetDelegate selectTarget;

            // Matching is exact string equality on the signature's return type plus the target
            // kind. A supported return type with a different target, such as a Task<System.Byte[]>
            // rule targeting a parameter, falls through to the warning branch.
            if (oldPolicyTaskMethodDetected
                && propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTarget = TaskStringSelectTarget;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Byte[]>"
                     && propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTarget = TaskByteArraySelectTarget;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.IO.Stream>"
                     && propagatorRule.Target.Type == DataPointerType.Return)
            {
                selectTarget = TaskStreamSelectTarget;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Int32>"
                     && propagatorRule.Target.Type == DataPointerType.Parameter
                     && propagatorRule.Target.ParameterIndex == 0)
            {
                // Task<Int32> never has its result read here. The selector only checks that the
                // task finished and then takes argument 0.
                selectTarget = TaskSelectTargetFirstParameter;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task"
                     && propagatorRule.Target.Type == DataPointerType.Parameter
                     && propagatorRule.Target.ParameterIndex == 0)
            {
                // A plain Task rule targeting parameter 0 shares the Task<Int32> selector, because
                // that selector never reads a result.
                selectTarget = TaskSelectTargetFirstParameter;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task"
                     && propagatorRule.Target.Type == DataPointerType.ThisObject)
            {
                // Chosen when a plain Task method propagates onto the instance it was called on.
                selectTarget = TaskSelectTargetThisObject;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Collections.Specialized.NameValueCollection>"
                     && propagatorRule.Target.Type == DataPointerType.Return)
            {
                // Unwraps the collection so later steps treat it as the return value.
                selectTarget = TaskNameValueCollectionSelectTarget;
            }
            else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Object>"
                     && propagatorRule.Target.Type == DataPointerType.Return)
            {
                // Matches only when the declared return type is exactly Task<System.Object>.
                selectTarget = TaskNameObjectSelectTarget;
            }
            else
            {
                // The exception is thrown and caught at once, so the warning is logged with an
                // exception and stack trace attached. Nothing propagates out of this method.
                try
                {
                    throw new UnhandledPropagatorTaskException("Unexpected Task type for: " + propagatorRule.ActionId);
                }
                catch (UnhandledPropagatorTaskException e)
                {
                    var msg = "CreatePropagatorTaskAction called for unsupported return type: "
                              + propagatorRule.SigInfo.ReturnType + ", signature: " + propagatorRule.MethodSignature;
                    Logger.Warn(e, msg);
                    // A null result means no Task action is built for this rule, and callers must
                    // handle that.
                    return null;
                }
            }

            // The same thread data container is shared by the tag command, the event-limit
            // condition, the trace lookup and the map updater.
            var tagCommandFactory = new TagCommandFactory(threadDataContainer);
            var tagCommand = tagCommandFactory.Create(propagatorRule);
            // Both conditions run before the trace lookup. One is built from config and the thread
            // data and limits propagation events. The other covers the case where a selector
            // returned null, such as an unfinished or faulted task.
            lookupPrecondition =
                new CompositeBeforeTraceLookupCondition(
                    new List<IBeforeTraceLookupCondition>
                    {
                        new IgnoreNullTargetCondition(),
                        new PropagationEventLimitLookupCondition(config, threadDataContainer)
                    }
                );
            lookup = new NormalTraceLookup(threadDataContainer);
            beforeCreatePrecondition = new EventLimitReached();
            traceCreator = new NormalTraceCreator(propagatorRule, tagCommand, traceBuilder);
            // Adds only the plan's first update and keeps any trace already mapped to that target.
            propagatorMapUpdater = new SinglePropagatorTraceMapUpdater(threadDataContainer);

            // AlwaysUpdatePrecondition means Task rules get no stack deny-list check before the
            // map is updated.
            return new PropagatorAction(
                rule: propagatorRule,
                selectTarget: selectTarget,
                beforeCondition: lookupPrecondition,
                traceLookup: lookup,
                beforeCreateTrace: beforeCreatePrecondition,
                traceCreator: traceCreator,
                traceUpdatePrecondition: new AlwaysUpdatePrecondition(),
                traceMapUpdater: propagatorMapUpdater,
                threadDataContainer: threadDataContainer);
        }

        /// <summary>
        /// resolve Task&lt;T&gt; to its result.
        /// the Task must be complete and ran to completion
        /// </summary>
        /// <param name="taskObj">Boxed Task object</param>
        /// <param name="result">Unboxed result. Valid only when the method returns true</param>
        /// <returns>true if the task ran to completion; otherwise false and result == default</returns>
        private static bool TryResolveTask<T>(object taskObj, out T result)
        {
            // Assigned first so the out value is defined on every false return.
            result = default;

            // The pattern fails for null and for a Task with any other result type, since Task<T>
            // is invariant. For example, a Task<String> instance does not match Task<Object>.
            if (!(taskObj is Task<T> tStr) || !tStr.IsCompleted) return false;

            // IsCompleted is also true for faulted and cancelled tasks. Reading Result only after
            // RanToCompletion avoids blocking on an unfinished task or rethrowing its failure.
            if (tStr.Status != TaskStatus.RanToCompletion) return false;

            result = tStr.Result;
            return true;
        }

        private static object TaskStringSelectTarget(ref DataflowContext context)
        {
            // An empty string is rejected as well as null, so an empty result selects no target.
            if (TryResolveTask(context.ReturnObject, out String str)
                && !string.IsNullOrEmpty(str))
            {
                // The context is passed by ref, so this write makes the unwrapped string the
                // return object for every later step.
                context.ReturnObject = str;
                return context.ReturnObject;
            }

            return null;
        }

        private static object TaskByteArraySelectTarget(ref DataflowContext context)
        {
            // The lifted comparison is false for a null array, so both null and zero-length
            // results select nothing.
            if (TryResolveTask(context.ReturnObject, out byte[] bytes)
                && bytes?.Length > 0)
            {
                context.ReturnObject = bytes;
                return context.ReturnObject;
            }

            return null;
        }

        private static object TaskStreamSelectTarget(ref DataflowContext context)
        {
            // Only null is rejected. The stream's contents and position are not examined.
            if (TryResolveTask(context.ReturnObject, out Stream str)
                && str != null)
            {
                context.ReturnObject = str;
                return context.ReturnObject;
            }

            return null;
        }


        /// <summary>
        /// The Int32 result is never read. ReturnObject stays the Task, and only the first argument
        /// becomes the target.
        /// </summary>
        private static object TaskSelectTargetFirstParameter(ref DataflowContext context)
        {
            if (!(context.ReturnObject is Task t)
                || !t.IsCompleted
                || t.Status != TaskStatus.RanToCompletion)
            {
                return null;
            }

            // Assumes the call has at least one argument, as rules reaching this selector target
            // parameter 0.
            return context.ParamArray[0];
        }

        private static object TaskSelectTargetThisObject(ref DataflowContext context)
        {
            if (!(context.ReturnObject is Task t) || !t.IsCompleted || t.Status != TaskStatus.RanToCompletion)
            {
                return null;
            }

            // ReturnObject is left as the Task. The target is the instance the method was invoked
            // on.
            return context.ThisObject;
        }

        private static object TaskNameValueCollectionSelectTarget(ref DataflowContext context)
        {
            if (TryResolveTask(context.ReturnObject, out NameValueCollection nvc)
                && nvc != null)
            {
                context.ReturnObject = nvc;
                return context.ReturnObject;
            }

            return null;
        }

        private static object TaskNameObjectSelectTarget(ref DataflowContext context)
        {
            // With T as object, the task must be exactly Task<Object>. A non-null result of any
            // runtime type is accepted.
            if (TryResolveTask(context.ReturnObject, out object o)
                && o != null)
            {
                context.ReturnObject = o;
                return context.ReturnObject;
            }

            return null;
        }
    }

    [Serializable]
    public class UnhandledPropagatorTaskException : Exception
    {
        public UnhandledPropagatorTaskException() { }

        public UnhandledPropagatorTaskException(string message) : base(message) { }

        public UnhandledPropagatorTaskException(string message, Exception inner) : base(message, inner) { }

        protected UnhandledPropagatorTaskException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
