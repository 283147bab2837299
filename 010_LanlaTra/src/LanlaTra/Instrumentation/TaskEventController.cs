namespace LanlaTra.Instrumentation
{
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using LanlaTra.Instrumentation.Delegates;
    using LanlaTra.Product.Assess;
    using LanlaTra.Instrumentation.DiagnosticTimings;
    using NLog;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Assess sensor helper class to wrap Tasks
    /// </summary>
    public class TaskEventController : ISensorPlugin, IDisposable
    {
        private readonly ConcurrentDictionary<Type, FastTaskCallbackDelegate> _taskCallbackCache = new ConcurrentDictionary<Type, FastTaskCallbackDelegate>();
        private readonly ICallbackDelegateProvider _callbackDelegateProvider;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IConfiguration _configuration;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IPropagatorScope _propagatorScope;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TaskEventController));
        private bool _logWrappedTasks;

        /// <summary>
        /// Assignments that need to happen ASAP
        /// </summary>
        /// <param name="callbackDelegateProvider"></param>
        public TaskEventController(
            ICallbackDelegateProvider callbackDelegateProvider,
            IPropagatorScope propagatorScope,
            IAssessScopeHelper assessScopeHelper,
            IDelegateHelper delegateHelper,
            IConfiguration configuration,
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
        {
            _callbackDelegateProvider = callbackDelegateProvider;
            _delegateHelper = delegateHelper;
            _configuration = configuration;
            _assessScopeHelper = assessScopeHelper;
            _propagatorScope = propagatorScope;
            // The subscription keeps this instance reachable from the configuration until Dispose
            // removes it.
            _configuration.ConfigChanged += OnConfigChanged;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
        }

        /// <summary>
        /// Watch for any changes in the config. Most will be part of TeamServer settings or inserted by the user.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny(new[] { "agent.dotnet.debug.log_wrapped_tasks" }))
            {
                // Re-read only when this key changed, so other config updates leave the flag as it
                // is.
                _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
            }
        }

        /// <summary>
        /// Standard contract for ensuring that a sensor is enabled once the agent determines that Assess
        /// should be able to function in the agent background (typically the core sensors).
        /// </summary>
        public void Initialize()
        {
            // We want our Task wrapper to function anywhere in the lifecycle of the CLR, so we're enabling
            // the propagators to permit doing so.
            _propagatorScope.IsInsideAsyncLocalScope = true;

            try
            {
                _delegateHelper.CreateAndPopulateWrappedDataflowDelegate(
                    "GetWrappedTaskDelegate",
                    GetWrappedTaskDelegate_Callback,
                    true);
            }
            catch (InvalidCastException e)
            {
                Logger.Error(e, "Could not set TaskEventController delegate fields. Some propagation with Task signatures might be missing.");
            }
            catch (DelegateHelperException e)
            {
                Logger.Error(e, "Could not set TaskEventController delegate fields. Some propagation with Task signatures might be missing.");
            }

            // Reached after either handled exception too; any other exception skips this reset and
            // leaves the flag set.
            _propagatorScope.IsInsideAsyncLocalScope = false;
        }

        /// <summary>
        /// Perform wrapping (continuation model) in a CLR Task.
        /// </summary>
        /// <param name="ruleId">passed in from the agent</param>
        /// <param name="task">The CLR Task that needs to be instrumented</param>
        /// <param name="paramArray">data from the CLR Task method used as a ref in any Trigger rules</param>
        /// <param name="thisObject">data from the CLR Task method used as a ref in any Trigger rules</param>
        /// <param name="metadata">metadata from the CLR Task method used as a ref in any Trigger rules</param>
        /// <returns></returns>
        public object GetWrappedTaskDelegate_Callback(string ruleId, object task, object thisObject, object[] paramArray, object metadata)
        {
            // Each wrapping call runs inside its own assess scope, which is disposed when the
            // method returns, before the continuation runs.
            using (_assessScopeHelper.StartScope(true))
            {
                var miniProfilerSensor = _telrarioMiniProfilerSensorProvider;
                miniProfilerSensor.GetWrappedTaskDelegateCallback();

                // A null task is returned as null, so the instrumented call keeps its original
                // return value.
                if (task == null)
                {
                    Logger.Warn(() =>
                        $"{nameof(GetWrappedTaskDelegate_Callback)}: Invalid parameters, " +
                        $"task: {task?.ToString() ?? "<null>"}");

                    return null;
                }

                switch (task)
                {
                    case Task<string> _:
                        return PerformSensorCallbackForReturnFast<string>((Task<string>)task, ruleId, thisObject, paramArray, metadata);
                    case Task<byte[]> _:
                        return PerformSensorCallbackForReturnFast<byte[]>((Task<byte[]>)task, ruleId, thisObject, paramArray, metadata);
                    case Task<Stream> _:
                        return PerformSensorCallbackForReturnFast<Stream>((Task<Stream>)task, ruleId, thisObject, paramArray, metadata);
                    case Task<object> _:
                        return PerformSensorCallbackForReturnFast<object>((Task<object>)task, ruleId, thisObject, paramArray, metadata);
                    case Task<int> _:
                        return PerformSensorCallbackForReturnFast<int>((Task<int>)task, ruleId, thisObject, paramArray, metadata);
                    case Task<System.Collections.Specialized.NameValueCollection> _:   // DB2 QueryAsync
                        return PerformSensorCallbackForReturnFast<System.Collections.Specialized.NameValueCollection>((Task<System.Collections.Specialized.NameValueCollection>)task, ruleId, thisObject, paramArray, metadata);
                    // Every Task<T> not matched above ends up here, so the order of the checks
                    // below decides which path it takes.
                    case Task taskTypeTask:
                        // gRPC message reading takes the slow path
                        if (ruleId.Contains("System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadSingleMessageAsync<M>(") ||
                            ruleId.Contains("System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadStreamMessageAsync<M>("))
                        {
                            return PerformSensorCallbackForReturnSlow(taskTypeTask, ruleId, thisObject, paramArray, metadata);
                        }

                        // Task<DbDataReader> from mySQL
                        if (IsDbDataReaderTask(taskTypeTask))
                        {
                            return PerformSensorCallbackForReturnSlow(taskTypeTask, ruleId, thisObject, paramArray, metadata);
                        }

                        if (IsExpectedTask(taskTypeTask, "Microsoft.AspNetCore.Mvc.Formatters.InputFormatterResult"))
                        {
                            return PerformSensorCallbackForReturnSlow(taskTypeTask, ruleId, thisObject, paramArray, metadata);
                        }

                        if (IsExpectedTask(taskTypeTask, "GraphQL.ExecutionResult"))
                        {
                            return PerformSensorCallbackForReturnSlow(taskTypeTask, ruleId, thisObject, paramArray, metadata);
                        }

                        if (IsExpectedTask(taskTypeTask, "System.IO.Pipelines.FlushResult") ||
                            IsExpectedTask(taskTypeTask, "System.IO.Pipelines.ReadResult"))
                        {
                            return PerformSensorCallbackForReturnSlow(taskTypeTask, ruleId, thisObject, paramArray, metadata);
                        }

                        // Checked last, after the result-bearing special types, so a Task<T> with
                        // a meaningful result is never reported as void.
                        if (IsSuitableVoidTask(taskTypeTask))
                        {
                            // Handle void task. Can't do this is in the switch case statement as we need to continue exactly where
                            // the Task that enters here left off and the fast path requires getting a result.
                            return PerformSensorCallbackForVoid(ruleId, taskTypeTask, thisObject, paramArray, metadata);
                        }

                        break;
                }

                // Reached only for task types no branch above handles: the callback then runs
                // once, at once, with the unfinished task, and the task is returned as-is.
                LogUnhandledTaskForTelemetry(task, ruleId);

                // run the callback chain for this task
                var sensorCallbackDelegate = _callbackDelegateProvider.SensorCallbackDelegate;

                // Null-conditional, so when no callback chain is registered the task simply passes
                // through.
                sensorCallbackDelegate?.Invoke(ruleId, task, thisObject, paramArray, metadata);

                return task;
            }
        }

        /// <summary>
        /// Typically called for Task<T>.
        /// </summary>
        private Task<T> PerformSensorCallbackForReturnFast<T>(Task<T> task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            LogTaskStatus(task, ruleId, "wiring up Continuation");
            // ContinueWith with an async lambda produces Task<Task<T>>; Unwrap turns it back into
            // a Task<T> that completes with the awaited result, so callers still see the type they
            // expect.
            return task.ContinueWith(
                        async t =>
                        {
                            LogTaskStatus(task, ruleId, "inside Continuation");
                            // Awaiting the antecedent rethrows its fault here, so a faulted task
                            // yields a faulted proxy and the sensor callback is skipped;
                            // cancellation never reaches this point because of NotOnCanceled.
                            T result = await t;

                            // run the callback chain for this task
                            var sensorCallbackDelegate = _callbackDelegateProvider.SensorCallbackDelegate;

                            sensorCallbackDelegate?.Invoke(ruleId, result, thisObject, paramArray, metadata);
                            return result;
                        },
                        ContinuationOptions)
                    .Unwrap();
        }

        /// <summary>
        /// Wraps tasks whose result type is only known at runtime, using a cached delegate that calls
        /// PerformSensorCallbackForReturnFast with the matching result type. Returns the original task
        /// when no delegate can be built.
        /// </summary>
        private object PerformSensorCallbackForReturnSlow(
            Task task,
            string ruleId,
            object thisObject,
            object[] paramArray,
            object metadata)
        {
            // Null delegates are cached as well, so a type that failed to build once is never
            // retried and always falls back to the unwrapped task.
            var taskCallback = _taskCallbackCache.GetOrAdd(task.GetType(), CreateFastTaskCallback);

            object result = null;
            if (taskCallback != null)
            {
                result = taskCallback(task, ruleId, thisObject, paramArray, metadata);
            }

            // When the delegate is missing or returns null, the original task is handed back, so
            // the instrumented method still returns a valid task.
            return result ?? task;
        }

        /// <summary>
        /// Performs the continuation on the Task, calls the sensor callback with the original task,
        /// then proceeds with the method's original Task return so dataflow can continue with
        /// whatever business logic the developer wants.
        ///
        /// This is the /void/ case.
        /// </summary>
        private Task PerformSensorCallbackForVoid(
            string ruleId,
            Task task,
            object thisObject,
            object[] paramArray,
            object metadata)
        {
            LogTaskStatus(task, ruleId, "wiring up Continuation");
            return task.ContinueWith(
                        async t =>
                        {
                            LogTaskStatus(task, ruleId, "inside Continuation");
                            await t;

                            // run the callback chain for this task
                            var sensorCallbackDelegate = _callbackDelegateProvider.SensorCallbackDelegate;

                            sensorCallbackDelegate?.Invoke(ruleId, task, thisObject, paramArray, metadata);
                        },
                        ContinuationOptions)
                    .Unwrap();
        }

        /// <summary>
        /// Whether the Task can be wrapped without reading a result: plain Tasks, Task&lt;VoidTaskResult&gt;,
        /// internal continuation tasks and any Task that does not derive from Task&lt;T&gt;.
        /// </summary>
        /// <param name="task">The Task to evaluate</param>
        /// <returns>True if the Task should be handled as a void Task.</returns>
        public static bool IsSuitableVoidTask(Task task)
        {
            Type type = task.GetType();

            // Only the plain Task class derives directly from object, so this case is void.
            if (type.BaseType == typeof(object))
            {
                return true;
            }

            var typeArgs = type.GenericTypeArguments;

            // Task<VoidTaskResult> carries no meaningful result, so it is handled as void.
            if (typeArgs.Length != 0 && typeArgs[0].FullName.Contains(VoidTaskResult))
            {
                return true;
            }

            // Internal continuation tasks are handled as void tasks
            if ((type.FullName ?? "").StartsWith(ContinuationTaskFromTask, StringComparison.Ordinal) ||
                (type.FullName ?? "").StartsWith(ContinuationTaskFromResultTaskPrefix, StringComparison.Ordinal))
            {
                return true;
            }

            var foundGenericTaskType = false;
            // Any remaining type with Task`1 somewhere in its base chain has a real result and
            // must not be handled as void.
            foreach (Type item in GetInheritanceHierarchy(type))
            {
                if (item.FullName?.StartsWith(TaskOfTPrefix, StringComparison.Ordinal) == true)
                {
                    foundGenericTaskType = true;
                    break;
                }
            }

            if (foundGenericTaskType)
            {
                return false;
            }

            // With no Task`1 ancestor there is no result to read, so the task is treated as void.
            return true;
        }

        /// <summary>
        /// Whether the Task's first generic argument is a DbDataReader (for example a MySqlDataReader).
        /// </summary>
        public static bool IsDbDataReaderTask(Task task)
        {
            var typeArgs = task.GetType().GenericTypeArguments;

            if (typeArgs.Length >= 1)
            {
                // Also true for any subclass of DbDataReader, such as a provider's own reader
                // type.
                return typeof(DbDataReader).IsAssignableFrom(typeArgs[0]);
            }

            return false;
        }

        /// <summary>
        /// Whether the Task's first generic argument, or one of its base types, is the expected type.
        /// </summary>
        /// <param name="expectedType">Expected type to pass the checks</param>
        public static bool IsExpectedTask(Task task, string expectedType)
        {
            var typeArgs = task.GetType().GenericTypeArguments;

            if (typeArgs.Length >= 1)
            {
                var baseTypes = GetInheritanceHierarchy(typeArgs[0]);
                // Compares full names only, so a type with the same name from another assembly
                // also matches.
                return baseTypes.FirstOrDefault(i => i.FullName == expectedType) != null;
            }

            return false;
        }

        /// <summary>
        /// Enumerates the given type followed by all of its base types.
        /// </summary>
        /// <param name="type">The type to start from</param>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            // Walks up through BaseType until it is null; System.Object is the last type yielded.
            for (var current = type; current != null; current = current.BaseType)
            {
                yield return current;
            }
        }

        private void LogTaskStatus<T>(
            Task<T> task,
            string ruleId,
            string extraInfo)
        {
            // Checked first so no trace string is built when wrapped-task logging is off.
            if (!_logWrappedTasks)
            {
                return;
            }

            Logger.Trace(
                $"Task<{typeof(T).Name}> [{task.Id}] {task.Status}, {extraInfo}, " +
                $"SynchronizationContext {SynchronizationContext.Current?.GetType().Name ?? "<null>"}, " +
                $"TaskScheduler {TaskScheduler.Current.GetType().Name}, " +
                $"RuleId {ruleId}");
        }

        private void LogTaskStatus(
            Task task,
            string ruleId,
            string extraInfo)
        {
            if (!_logWrappedTasks)
            {
                return;
            }

            Logger.Trace(
                $"Task [{task.Id}] {task.Status}, {extraInfo}, " +
                $"SynchronizationContext {SynchronizationContext.Current?.GetType().Name ?? "<null>"}, " +
                $"TaskScheduler {TaskScheduler.Current.GetType().Name}, " +
                $"RuleId {ruleId}");
        }

        /// <summary>
        /// Builds a delegate that calls PerformSensorCallbackForReturnFast with the result type of the given Task type.
        /// </summary>
        /// <param name="type">The Task type to build the callback for.</param>
        /// <returns>The callback, or null if none could be built.</returns>
        private FastTaskCallbackDelegate CreateFastTaskCallback(Type type)
        {
            Logger.Trace(() => $"Building fast task callback delegate for type '{type.FullName.Mask()}'.");
            try
            {
                // For Task<T> the result type is the first generic argument; for a continuation
                // producing a result from a result task it is the second one.
                var resultTypeIndex = 0;

                // GetGenericTypeDefinition throws for a non-generic type; the surrounding catch
                // turns that into a null delegate, and the caller then returns the original task
                // unchanged.
                if (type.GetGenericTypeDefinition() != typeof(Task<>) &&
                    type.Name.StartsWith("ContinuationResultTaskFromResultTask"))
                {
                    // Example: for ContinuationResultTaskFromResultTask`2 with arguments string
                    // and int, index 1 selects int, the result it produces, rather than string,
                    // the result of the task it continued from.
                    resultTypeIndex = 1;
                }

                var typeArguments = type.GenericTypeArguments;

                // Guards the index: a type with fewer generic arguments than needed produces no
                // delegate instead of throwing.
                if (typeArguments.Length >= resultTypeIndex + 1)
                {
                    Type taskType = typeArguments[resultTypeIndex];

                    MethodInfo methodInfo = typeof(TaskEventController).GetMethod(
                        nameof(PerformSensorCallbackForReturnFast),
                        BindingFlags.Instance | BindingFlags.NonPublic);

                    if (methodInfo != null)
                    {
                        // The 'thisObject' arg is the closured 'this' and not part of the invoke/delegate call.
                        methodInfo = methodInfo.MakeGenericMethod(taskType);

                        // Invoke goes through reflection on every call, and the delegate is built
                        // once per concrete Task type and cached by the caller.
                        return (task, ruleId, thisObject, paramArray, metadata) =>
                            methodInfo.Invoke(this, new object[] { task, ruleId, thisObject, paramArray, metadata });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to build fast task callback.");
            }

            return default;
        }

        /// <summary>
        /// Do not mask the task being passed (yet) as we'll want this in the BCL for the time being.
        /// </summary>
        private void LogUnhandledTaskForTelemetry(object task, string ruleId)
        {
            try
            {
                try
                {
                    // The exception is thrown and caught at once so the log entry carries a stack
                    // trace from this point.
                    throw new UnhandledWrappedTaskException($"Unexpected Task type for RuleId: '{ruleId}', HashCode: {task.GetType().GetHashCode()}");
                }
                catch (UnhandledWrappedTaskException e)
                {
                    // Cannot be true for calls from GetWrappedTaskDelegate_Callback, since null
                    // tasks return early there; the GetType call in the message above would also
                    // throw first, landing in the outer catch.
                    if (task is null)
                    {
                        Logger.Warn(e, () => "GetWrappedTaskDelegate_Callback: Unexpected <null> Task, for '" + ruleId);
                    }
                    else if (task is Task)
                    {
                        if (task.GetType().IsGenericType)
                        {
                            // Task<T> case, where T was not handled:
                            var maskedTask = task.GetType().Namespace + "." + task.GetType().Name;
                            // Type names outside the allowed prefixes are masked before logging;
                            // names in Telrario, System and Microsoft namespaces are logged as
                            // they are.
                            var shouldMaskTask = !AllowedPrefixes.Any(x => maskedTask.StartsWith(x, StringComparison.Ordinal));

                            var taskTypes = task.GetType().GenericTypeArguments;
                            // The whole argument list is masked unless at least one argument's
                            // full name has an allowed prefix.
                            var shouldMaskTaskTypes = !AllowedPrefixes.Any(x => taskTypes.Any(t => t.FullName?.StartsWith(x, StringComparison.Ordinal) == true));

                            var taskInfo = string.Join(", ", taskTypes.Select(t => t.FullName));

                            Logger.Warn(
                                e,
                                () => "GetWrappedTaskDelegate_Callback: Unexpected Task<T> type, " +
                                $"unable to wrap {(shouldMaskTask ? maskedTask.Mask() : maskedTask)}" +
                                $"<{(shouldMaskTaskTypes ? taskInfo.Mask() : taskInfo)}> for '{ruleId}");
                        }
                        else
                        {
                            var maskedTask = task.GetType().Namespace + "." + task.GetType().Name;
                            var shouldMask = !AllowedPrefixes.Any(x => maskedTask.StartsWith(x, StringComparison.Ordinal));

                            Logger.Warn(
                                e,
                                () => "GetWrappedTaskDelegate_Callback: Unexpected Task type, " +
                                $"unable to wrap {(shouldMask ? maskedTask.Mask() : maskedTask)} for '{ruleId}");
                        }
                    }
                }
            }
            catch (Exception maskingException)
            {
                Logger.Warn(maskingException, () => "GetWrappedTaskDelegate_Callback: Error masking Task name for '" + ruleId + "'");
            }
        }

        private IReadOnlyList<string> AllowedPrefixes { get; } =
                new List<string>
                {
                    "Telrario.",
                    "System.",
                    "Microsoft."
                };
        /// <summary>
        /// NotOnCanceled means a canceled source leaves the continuation canceled, and Unwrap then
        /// reports the returned task as canceled too, so callers still observe cancellation.
        /// ExecuteSynchronously keeps the sensor callback on the thread that completed the task
        /// where the scheduler allows it.
        /// </summary>
        private const TaskContinuationOptions ContinuationOptions = TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously;
        private const string TaskOfTPrefix = "System.Threading.Tasks.Task`1";
        private const string VoidTaskResult = "System.Threading.Tasks.VoidTaskResult";
        private const string ContinuationTaskFromTask = "System.Threading.Tasks.ContinuationTaskFromTask";
        private const string ContinuationTaskFromResultTaskPrefix = "System.Threading.Tasks.ContinuationTaskFromResultTask`1";

        private delegate object FastTaskCallbackDelegate(Task task, string ruleId, object thisObject, object[] paramArray, object metadata);

        /// <summary>
        /// Unsubscribe from the event handler when done to avoid memory leaks.
        /// </summary>
        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
