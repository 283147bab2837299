/*
 * Builds data-flow actions for instrumented methods that return a Task, choosing one by the rule's
 * declared return type and target kind. Every supported case becomes a PropagatorAction with the
 * same lookup conditions, trace lookup, creator, update precondition and single-target map
 * updater. The cases differ only in the selector delegate passed in. Each selector gets the call's
 * context by reference, checks the returned task, and yields a target only when the task has
 * already run to completion. The Task<T> selectors also replace the context's return object with
 * the task's result, so later steps work on the value rather than the Task. Unsupported
 * combinations are logged and give null.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using PropagatorAction = LanlaTra.Product.Assess.DataFlow.Propagation.PropagatorAction;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
    public static class PropagatorTaskAction
    {
        /// <summary>
        /// Warnings for unsupported rule shapes are written through this logger, which is named
        /// after the class.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PropagatorTaskAction));

        /// <summary>
        /// A branch matches on an exact string comparison of SigInfo.ReturnType together with the
        /// target pointer kind. For example, a rule whose ReturnType is
        /// "System.Threading.Tasks.Task&lt;System.Int32&gt;" with a Return target matches no
        /// branch, because Task&lt;Int32&gt; is only handled for parameter 0. That rule reaches the
        /// warning and yields null, so callers must handle a null action.
        /// </summary>
        public static IDataFlowAction CreatePropagatorTaskAction(PropagatorRule propagatorRule,
            IThreadDataContainer threadDataContainer, IPropagationTraceBuilder traceBuilder, IConfiguration config)
        {
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.String>"
                && propagatorRule.Target.Type == DataPointerType.Return)
            {
                // The lookup conditions run the null-target check first and the event-limit check
                // second. Tag commands are built from the rule once per action. Updates are always
                // allowed and go through SinglePropagatorTraceMapUpdater, which records only the
                // first update of a plan.
                return new PropagatorAction(propagatorRule, TaskStringSelectTarget, new CompositeBeforeTraceLookupCondition(new()
                {
                    new IgnoreNullTargetCondition(),
                    new PropagationEventLimitLookupCondition(config, threadDataContainer),
                }), new NormalTraceLookup(threadDataContainer), new EventLimitReached(),
                    new NormalTraceCreator(propagatorRule, new TagCommandFactory(threadDataContainer).Create(propagatorRule),
                        traceBuilder), new AlwaysUpdatePrecondition(), new SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer);
            }
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Byte[]>"
                && propagatorRule.Target.Type == DataPointerType.Return)
            {
                return new PropagatorAction(
                    propagatorRule, TaskByteArraySelectTarget, new CompositeBeforeTraceLookupCondition(new()
                    {
                        new IgnoreNullTargetCondition(),
                        new PropagationEventLimitLookupCondition(config, threadDataContainer),
                    }), new NormalTraceLookup(threadDataContainer), new EventLimitReached(),
                    new NormalTraceCreator(propagatorRule,
                        new TagCommandFactory(threadDataContainer).Create(propagatorRule), traceBuilder),
                    new AlwaysUpdatePrecondition(), new SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer);
            }
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.IO.Stream>"
                     && propagatorRule.Target.Type == DataPointerType.Return)
            {
                return new PropagatorAction(
                    propagatorRule, TaskStreamSelectTarget, new CompositeBeforeTraceLookupCondition(new()
                    {
                        new IgnoreNullTargetCondition(),
                        new PropagationEventLimitLookupCondition(config, threadDataContainer),
                    }), new NormalTraceLookup(threadDataContainer), new EventLimitReached(),
                    new NormalTraceCreator(propagatorRule,
                        new TagCommandFactory(threadDataContainer).Create(propagatorRule), traceBuilder),
                    new AlwaysUpdatePrecondition(), new SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer);
            }
            // For Task<Int32> and plain Task with parameter 0 as the target, the first argument is
            // selected instead of the result, once the task has completed successfully.
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Int32>"
                && propagatorRule.Target.Type == DataPointerType.Parameter
                && propagatorRule.Target.ParameterIndex == 0)
            {
                return new PropagatorAction(
                    propagatorRule, TaskSelectTargetFirstParameter, new CompositeBeforeTraceLookupCondition(new()
                    {
                        new IgnoreNullTargetCondition(),
                        new PropagationEventLimitLookupCondition(config, threadDataContainer),
                    }), new NormalTraceLookup(threadDataContainer), new EventLimitReached(),
                    new NormalTraceCreator(propagatorRule,
                        new TagCommandFactory(threadDataContainer).Create(propagatorRule), traceBuilder),
                    new AlwaysUpdatePrecondition(), new SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer);
            }
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task"
                && propagatorRule.Target.Type == DataPointerType.Parameter
                && propagatorRule.Target.ParameterIndex == 0)
            {
                return new PropagatorAction(
                    propagatorRule, TaskSelectTargetFirstParameter, new CompositeBeforeTraceLookupCondition(new()
                    {
                        new IgnoreNullTargetCondition(),
                        new PropagationEventLimitLookupCondition(config, threadDataContainer),
                    }), new NormalTraceLookup(threadDataContainer), new EventLimitReached(),
                    new NormalTraceCreator(propagatorRule,
                        new TagCommandFactory(threadDataContainer).Create(propagatorRule), traceBuilder),
                    new AlwaysUpdatePrecondition(), new SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer);
            }
            // A Default target on a plain Task selects the instance the method was called on,
            // again only after successful completion.
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task"
                && propagatorRule.Target.Type == DataPointerType.Default)
            {
                return new PropagatorAction(
                    propagatorRule, TaskSelectTargetThisObject, new CompositeBeforeTraceLookupCondition(new()
                    {
                        new IgnoreNullTargetCondition(),
                        new PropagationEventLimitLookupCondition(config, threadDataContainer),
                    }), new NormalTraceLookup(threadDataContainer), new EventLimitReached(),
                    new NormalTraceCreator(propagatorRule,
                        new TagCommandFactory(threadDataContainer).Create(propagatorRule), traceBuilder),
                    new AlwaysUpdatePrecondition(), new SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer);
            }
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Collections.Specialized.NameValueCollection>"
                     && propagatorRule.Target.Type == DataPointerType.Return)
            {
                return new PropagatorAction(
                    propagatorRule, TaskNameValueCollectionSelectTarget, new CompositeBeforeTraceLookupCondition(new()
                    {
                        new IgnoreNullTargetCondition(),
                        new PropagationEventLimitLookupCondition(config, threadDataContainer),
                    }), new NormalTraceLookup(threadDataContainer), new EventLimitReached(),
                    new NormalTraceCreator(propagatorRule,
                        new TagCommandFactory(threadDataContainer).Create(propagatorRule), traceBuilder),
                    new AlwaysUpdatePrecondition(), new SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer);
            }
            // TryResolveTask casts with "as Task<object>", and Task<T> is a class, so it is not
            // covariant. Only a returned object whose type is Task<object>, or derives from it,
            // resolves to a target.
            if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Object>"
                && propagatorRule.Target.Type == DataPointerType.Return)
            {
                return new PropagatorAction(
                    propagatorRule, TaskNameObjectSelectTarget, new CompositeBeforeTraceLookupCondition(new()
                    {
                        new IgnoreNullTargetCondition(),
                        new PropagationEventLimitLookupCondition(config, threadDataContainer),
                    }), new NormalTraceLookup(threadDataContainer), new EventLimitReached(),
                    new NormalTraceCreator(propagatorRule,
                        new TagCommandFactory(threadDataContainer).Create(propagatorRule), traceBuilder),
                    new AlwaysUpdatePrecondition(), new SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer);
            }

            // The exception is thrown and caught at once so that the warning is logged with an
            // exception object and its stack trace attached. The method then returns null instead
            // of letting the exception escape.
            try
            {
                throw new UnhandledPropagatorTaskException("Unexpected Task type for: " + propagatorRule.ActionId);
            }
            catch (UnhandledPropagatorTaskException e)
            {
                Logger.Warn(e,
                    "CreatePropagatorTaskAction called for unsupported return type: " + propagatorRule.SigInfo.ReturnType +
                    ", signature: " + propagatorRule.MethodSignature);
                return null;
            }
        }

        /// <summary>
        /// Unwraps a Task&lt;T&gt; only if it finished with RanToCompletion. Faulted, canceled or
        /// still-running tasks, and objects that are not a Task&lt;T?&gt;, return false with result
        /// set to default. Because completion is confirmed before Result is read, the read neither
        /// blocks the instrumented thread nor rethrows the task's exception.
        /// </summary>
        private static bool TryResolveTask<T>(object? taskObj, out T? result)
        {
            var task = taskObj as Task<T?>;
            if (task != null && task.IsCompleted && TaskStatus.RanToCompletion == task.Status)
            {
                result = task.Result;
                return true;
            }

            result = default;
            return false;
        }

        /// <summary>
        /// An empty string is treated like null, so only a non-empty result from a successfully
        /// completed task is selected. Writing it back to context.ReturnObject, which the ref
        /// parameter makes visible to the caller, replaces the Task with the string for the rest of
        /// the action.
        /// </summary>
        private static object? TaskStringSelectTarget(ref DataFlowContext context)
        {
            if (TryResolveTask(context.ReturnObject, out string? result) && !string.IsNullOrEmpty(result))
            {
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }

        private static object? TaskByteArraySelectTarget(ref DataFlowContext context)
        {
            // A zero-length array is skipped, so a completed Task<byte[]> returning new byte[0]
            // yields null.
            if (TryResolveTask(context.ReturnObject, out byte[]? result) && result != null && result.Length > 0)
            {
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }

        private static object? TaskStreamSelectTarget(ref DataFlowContext context)
        {
            // Any non-null stream is selected, whatever its position or length, and it replaces
            // the task as the return object.
            if (TryResolveTask(context.ReturnObject, out Stream? result) && result != null)
            {
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }

        /// <summary>
        /// Unlike the Task&lt;T&gt; selectors, this one leaves ReturnObject as the task. ParamArray
        /// is dereferenced with the null-forgiving operator and indexed directly, so the rule
        /// relies on the call having at least one argument.
        /// </summary>
        private static object? TaskSelectTargetFirstParameter(ref DataFlowContext context)
        {
            var task = context.ReturnObject as Task;

            // The property pattern also rejects a null or non-Task return object, and both give no
            // target.
            if (task is not { IsCompleted: true })
            {
                return null;
            }

            return TaskStatus.RanToCompletion != task.Status ? null : context.ParamArray![0];
        }

        /// <summary>
        /// Same completion checks as the first-parameter selector, but it returns the call's
        /// instance. It leaves ReturnObject unchanged.
        /// </summary>
        private static object? TaskSelectTargetThisObject(ref DataFlowContext context)
        {
            var task = context.ReturnObject as Task;

            if (task is not { IsCompleted: true })
            {
                return null;
            }

            return TaskStatus.RanToCompletion != task.Status ? null : context.ThisObject;
        }

        private static object? TaskNameValueCollectionSelectTarget(ref DataFlowContext context)
        {
            // A completed task with a null collection gives no target; an empty collection is
            // still selected.
            if (TryResolveTask(context.ReturnObject, out NameValueCollection? result) && result != null)
            {
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }

        private static object? TaskNameObjectSelectTarget(ref DataFlowContext context)
        {
            // Any non-null result is selected and becomes the return object.
            if (TryResolveTask(context.ReturnObject, out object? result) && result != null)
            {
                context.ReturnObject = result;
                return context.ReturnObject;
            }

            return null;
        }
    }
}
