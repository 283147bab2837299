/*
 * Wraps the tasks returned by instrumented methods so that a sensor callback runs once each task
 * completes. Initialize registers GetWrappedTaskDelegate_Callback with the delegate helper. The
 * callback then dispatches on the task's runtime type. A few common Task<T> types get a typed
 * continuation directly. Tasks carrying selected result types get the same continuation through a
 * reflection-built delegate cached per type. Void-like tasks get a non-generic continuation, and
 * anything else is logged and passed to the sensor at once. A configuration flag, refreshed on
 * ConfigChanged until Dispose unsubscribes, switches on trace logging of task status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Instrumentation.Delegates;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Product.Assess;
using LanlaTra.Instrumentation.DiagnosticTimings;
using NLog;

namespace LanlaTra.Instrumentation
{
    /// <summary>
    /// Registered as a sensor plugin; it must be disposed to detach its handler from the
    /// configuration's ConfigChanged event.
    /// </summary>
    public class TaskEventController : ISensorPlugin, IDisposable
    {
        /// <summary>
        /// Configuration key whose boolean value turns the LogTaskStatus trace output on or off.
        /// </summary>
        private const string LogWrappedTasksKey = "agent.dotnet.debug.log_wrapped_tasks";

        private readonly ICallbackDelegateProvider _callbackDelegateProvider;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IConfiguration _configuration;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IPropagatorScope _propagatorScope;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        /// <summary>
        /// Local copy of the configuration flag, so the per-task logging check does not query
        /// configuration; rewritten by OnConfigChanged.
        /// </summary>
        private bool _logWrappedTasks;
        /// <summary>
        /// Type names starting with one of these prefixes (ordinal match) are logged as they are;
        /// any other type name goes through Log.Mask first.
        /// </summary>
        private IReadOnlyList<string> AllowedPrefixes { get; } = new List<string>
        {
            "Telrario.",
            "System.",
            "Microsoft."
        };
        /// <summary>
        /// With NotOnCanceled, a canceled antecedent cancels the continuation, so the unwrapped
        /// task ends canceled and the sensor is not called. A faulted antecedent still runs the
        /// continuation, where the await rethrows, skipping the sensor and faulting the returned
        /// task. ExecuteSynchronously lets the continuation run on the thread that completes the
        /// antecedent.
        /// </summary>
        private const TaskContinuationOptions ContinuationOptions = TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously;
#pragma warning disable CA1802 // Use Literals Where appropriate
        /// <summary>
        /// Compared by ordinal prefix against the full names in a task type's base-class chain, to
        /// detect a task that carries a result.
        /// </summary>
        private const string TaskOfTPrefix = "System.Threading.Tasks.Task`1";
        /// <summary>
        /// Generic-argument name that marks a Task&lt;T&gt; standing in for a task without a
        /// result.
        /// </summary>
        private const string VoidTaskResult = "System.Threading.Tasks.VoidTaskResult";
        /// <summary>
        /// Prefixes of continuation task types whose own completion yields no result, recognized by
        /// name alone.
        /// </summary>
        private const string ContinuationTaskFromTask = "System.Threading.Tasks.ContinuationTaskFromTask";
        private const string ContinuationTaskFromResultTaskPrefix = "System.Threading.Tasks.ContinuationTaskFromResultTask`1";
#pragma warning restore CA1802 // Use Literals Where appropriate
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TaskEventController));

        // Cache for constructed generic methods per unique Task<T> type
        private readonly ConcurrentDictionary<Type, FastTaskCallbackDelegate> _taskCallbackCache
           = new ConcurrentDictionary<Type, FastTaskCallbackDelegate>();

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
            _propagatorScope = propagatorScope;
            _assessScopeHelper = assessScopeHelper;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _configuration = configuration;
            // Reads the flag once at construction; later changes arrive only through
            // OnConfigChanged.
            _logWrappedTasks = _configuration.GetBoolValue(LogWrappedTasksKey);
            // The subscription keeps this instance reachable from the configuration object until
            // Dispose removes it.
            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Rereads the value only when this key is among the changed keys, so unrelated
            // configuration changes leave the flag untouched.
            if (e.ChangedContainsAny(LogWrappedTasksKey))
            {
                _logWrappedTasks = _configuration.GetBoolValue(LogWrappedTasksKey);
            }
        }

        /// <summary>
        /// Installs GetWrappedTaskDelegate_Callback as the delegate named "GetWrappedTaskDelegate".
        /// The propagator scope flag is raised around the registration and lowered afterwards.
        /// </summary>
        public void Initialize()
        {
            _propagatorScope.IsInsideAsyncLocalScope = true;
            try
            {
                _delegateHelper.CreateAndPopulateWrappedDataflowDelegate(
                    "GetWrappedTaskDelegate", GetWrappedTaskDelegate_Callback, true);
            }
            catch (InvalidCastException ex)
            {
                // A failed registration is logged but not rethrown, so startup continues without
                // task wrapping for these rules.
                Logger.Error(ex, "Could not set TaskEventController delegate fields. Some propagation with Task signatures might be missing.");
            }
            catch (DelegateHelperException ex)
            {
                Logger.Error(ex, "Could not set TaskEventController delegate fields. Some propagation with Task signatures might be missing.");
            }
            _propagatorScope.IsInsideAsyncLocalScope = false;
        }

        // This callback dynamically accommodates `Task` and `Task<T>` tasks
        // via reflection and heavy caching
        public object GetWrappedTaskDelegate_Callback(string ruleId, object task, object thisObject, object[] paramArray, object metadata)
        {
            // The scope wraps the whole callback and is disposed on every return path, including
            // the early null return.
            using (_assessScopeHelper.StartScope(true))
            {
                // The profiler hook runs on every invocation, before any check of the arguments.
                _telrarioMiniProfilerSensorProvider.GetWrappedTaskDelegateCallback();

                // A null task yields null, so the caller receives null rather than a wrapped task.
                if (task == null)
                {
                    Logger.Warn(() => $"{nameof(GetWrappedTaskDelegate_Callback)}: Invalid parameters, task: {task ?? "<null>"}");
                    return null;
                }

                // Case order matters. Every Task<T> is also a Task, so the specific Task<T> cases
                // must come before the Task case. Because Task<T> is not covariant, a Task<MyType>
                // does not match Task<object>; it falls to the Task case.
                switch (task)
                {
                    // All the specifically handled 'Task<T>' types
                    case Task<string> tString:
                        // Fast path: T is known at compile time, so no reflection is involved.
                        return PerformSensorCallbackForReturnFast(tString, ruleId, thisObject, paramArray, metadata);
                    case Task<byte[]> tBytes:
                        return PerformSensorCallbackForReturnFast(tBytes, ruleId, thisObject, paramArray, metadata);
                    case Task<Stream> tStream:
                        return PerformSensorCallbackForReturnFast(tStream, ruleId, thisObject, paramArray, metadata);
                    case Task<object> tObject:
                        return PerformSensorCallbackForReturnFast(tObject, ruleId, thisObject, paramArray, metadata);
                    case Task<int> tInt:
                        return PerformSensorCallbackForReturnFast(tInt, ruleId, thisObject, paramArray, metadata);
                    case Task<NameValueCollection> tNameValue:
                        return PerformSensorCallbackForReturnFast(tNameValue, ruleId, thisObject, paramArray, metadata);
                    // Reached by non-generic tasks and by Task<T> with any other T. The checks
                    // below run in order, and the first match wins.
                    case Task tNonGeneric:
                        {
                            // Some Task-returning methods must be special-cased, because there
                            // is a closed generic type returned and the method is not generic,
                            // which doesn't work with .MakeGenericMethod
                            if (ruleId.Contains("System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadSingleMessageAsync<M>(")
                                || ruleId.Contains("System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadStreamMessageAsync<M>("))
                            {
                                // These two rule ids go straight to the reflection path and skip
                                // the result-type checks below.
                                return PerformSensorCallbackForReturnSlow(tNonGeneric, ruleId, thisObject, paramArray, metadata);
                            }

                            // Specially check the known result types carried by the task's
                            // generic arguments
                            var dbResultTask = tNonGeneric;
                            // Matches when the task's first generic argument is DbDataReader or a
                            // subclass, for example a task producing a provider-specific reader.
                            if (IsDbDataReaderTask(dbResultTask))
                            {
                                return PerformSensorCallbackForReturnSlow(dbResultTask, ruleId, thisObject, paramArray, metadata);
                            }
                            var formatterResultTask = tNonGeneric;
                            // The comparison is by full name over the argument's class chain, so
                            // the library defining the type need not be loaded or referenced here.
                            if (IsExpectedTask(formatterResultTask, "Microsoft.AspNetCore.Mvc.Formatters.InputFormatterResult"))
                            {
                                return PerformSensorCallbackForReturnSlow(formatterResultTask, ruleId, thisObject, paramArray, metadata);
                            }
                            var executionResultTask = tNonGeneric;
                            if (IsExpectedTask(executionResultTask, "GraphQL.ExecutionResult"))
                            {
                                return PerformSensorCallbackForReturnSlow(executionResultTask, ruleId, thisObject, paramArray, metadata);
                            }
                            var flushResultTask = tNonGeneric;
                            // Pipeline flush and read results are handled through the same
                            // reflection path as the types above.
                            if (IsExpectedTask(flushResultTask, "System.IO.Pipelines.FlushResult") ||
                                IsExpectedTask(flushResultTask, "System.IO.Pipelines.ReadResult"))
                            {
                                return PerformSensorCallbackForReturnSlow(flushResultTask, ruleId, thisObject, paramArray, metadata);
                            }

                            // Otherwise, treat it as a 'Task'
                            var voidTask = tNonGeneric;

                            // A task without a result gets a continuation that hands the task
                            // itself to the sensor.
                            if (IsSuitableVoidTask(voidTask))
                            {
                                return PerformSensorCallbackForVoid(ruleId, voidTask, thisObject, paramArray, metadata);
                            }
                            // Otherwise, fall through and try to handle it as a general 'Task' object
                            goto default;
                        }
                    default:
                        // Reached by objects that are not tasks and by result-carrying tasks of
                        // unlisted types. A warning with a stack trace is logged for each.
                        LogUnhandledTaskForTelemetry(task, ruleId);

                        // Fallback: treat 'task' as a generic 'object' because there's not much
                        // we can do with it here in the general case and we don't know any
                        // exact types
                        _callbackDelegateProvider.SensorCallbackDelegate?.Invoke(ruleId, task, thisObject, paramArray, metadata);

                        // The original object is returned unchanged. The sensor above ran before
                        // completion and saw the task, not its result.
                        return task;
                }
            }
        }

        /// <summary>
        /// Returns a new Task&lt;T&gt; with the same result. ContinueWith yields a
        /// Task&lt;Task&lt;T&gt;&gt;, and Unwrap flattens it so the outer task completes only when
        /// HandleContinuationAsync does. CreateFastTaskCallback looks this method up by name
        /// through reflection, so renaming or overloading it breaks the reflection path.
        /// </summary>
        private Task<T> PerformSensorCallbackForReturnFast<T>(Task<T> task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            LogTaskStatus(task, ruleId, "wiring up Continuation");
            async Task<T> HandleContinuationAsync(Task<T> t)
            {
                LogTaskStatus(t, ruleId, "inside Continuation");
                // The antecedent has already completed, so the await returns its result at once or
                // rethrows its exception.
                var result = await t;
                // The sensor sees the actual result value. If no sensor delegate is set, the
                // result still flows through unchanged.
                _callbackDelegateProvider.SensorCallbackDelegate?.Invoke(ruleId, result, thisObject, paramArray, metadata);
                return result;
            }

            return task.ContinueWith(HandleContinuationAsync, ContinuationOptions).Unwrap();
        }

        /// <summary>
        /// The cache key is the task's runtime type, so reflection runs about once per type. A null
        /// from CreateFastTaskCallback is cached too, so a type that fails is not retried. In that
        /// case the original task is returned unwrapped.
        /// </summary>
        private object PerformSensorCallbackForReturnSlow(Task task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            var callback = _taskCallbackCache.GetOrAdd(task.GetType(), CreateFastTaskCallback);

            return callback?.Invoke(task, ruleId, thisObject, paramArray, metadata) ?? task; // never null
        }

        /// <summary>
        /// Returns a new Task that completes after the sensor has been called with the original,
        /// completed task as its value argument.
        /// </summary>
        private Task PerformSensorCallbackForVoid(string ruleId, Task task, object thisObject, object[] paramArray, object metadata)
        {
            LogTaskStatus(task, ruleId, "wiring up Continuation");
            async Task HandleContinuationAsync(Task t)
            {
                LogTaskStatus(t, ruleId, "inside Continuation");
                await t;
                _callbackDelegateProvider.SensorCallbackDelegate?.Invoke(ruleId, task, thisObject, paramArray, metadata);
            }

            return task.ContinueWith(HandleContinuationAsync, ContinuationOptions).Unwrap();
        }

        /// <summary>
        /// Applies four checks in order and returns true unless the type's class chain shows a
        /// Task&lt;T&gt; ancestor.
        /// </summary>
        public static bool IsSuitableVoidTask(Task task)
        {
            // Determine whether it is a void task
            var type = task.GetType();
            // A plain Task has object as its base type, while any Task<T> has Task as its base, so
            // new Task(...) returns true here.
            if (type.BaseType == typeof(object))
            {
                return true;
            }

            //  Checking if the type is in the type-name is enough at this step,
            //  reflection on the task result is deferred.
            if (type.GenericTypeArguments is var generics
                && generics.Length > 0
                && generics[0].FullName.Contains(VoidTaskResult))
            {
                // For example, a Task<VoidTaskResult>, which stands for a result-less task,
                // returns true from the name check without inspecting the result.
                return true;
            }

            var fullname = type.FullName ?? "";
            if (fullname.StartsWith(ContinuationTaskFromTask, StringComparison.Ordinal)
                || fullname.StartsWith(ContinuationTaskFromResultTaskPrefix, StringComparison.Ordinal))
            {
                // Continuation tasks created from ContinueWith with an Action complete without a
                // result of their own, so their names alone are enough.
                return true;
            }

            // Return 'false' early, if we know the task type is for Task<T>
            var isTaskT = false;
            // Walks from the runtime type up to object. For example, a type deriving from Task`1
            // returns false, while a custom subclass of plain Task reaches the final true.
            foreach (var t in GetInheritanceHierarchy(type))
            {
                if (t.FullName?.StartsWith(TaskOfTPrefix, StringComparison.Ordinal) == true)
                {
                    isTaskT = true;
                    break;
                }
            }
            if (isTaskT)
            {
                return false;
            }

            // It must be a void task then
            return true;
        }

        /// <summary>
        /// Inspects only the first generic argument. For a two-argument continuation task type,
        /// that is the antecedent's result type.
        /// </summary>
        public static bool IsDbDataReaderTask(Task task)
        {
            // reflection, expensive
            var generics = task.GetType().GenericTypeArguments;
            if (generics.Length >= 1)
            {
                // reflection, expensive
                return typeof(DbDataReader).IsAssignableFrom(generics[0]);
            }

            return false;
        }

        /// <summary>
        /// True when the first generic argument, or any of its base classes, has exactly the given
        /// full name. Interfaces are not considered.
        /// </summary>
        public static bool IsExpectedTask(Task task, string expectedType)
        {
            // reflection, expensive
            var generics = task.GetType().GenericTypeArguments;
            if (generics.Length >= 1)
            {
                return GetInheritanceHierarchy(generics[0])
                        .FirstOrDefault(i => i.FullName == expectedType) != null;
            }

            return false;
        }

        /// <summary>
        /// Yields the type itself, then each base type in turn. For a class, the sequence ends with
        /// object; an interface yields only itself.
        /// </summary>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                yield return current;
            }
        }

        /// <summary>
        /// Trace logging for typed tasks, a no-op unless the configuration flag is on. It records
        /// the task id, status, current synchronization context and scheduler.
        /// </summary>
        private void LogTaskStatus<T>(Task<T> task, string ruleId, string extraInfo)
        {
            if (!_logWrappedTasks)
            {
                return;
            }
            Logger.Trace($"Task<{typeof(T).Name}> [{task.Id}] {task.Status}, {extraInfo}, " +
                          $"SynchronizationContext {SynchronizationContext.Current?.GetType().Name ?? "<null>"}, " +
                          $"TaskScheduler {TaskScheduler.Current.GetType().Name}, " +
                          $"RuleId {ruleId}");
        }

        /// <summary>
        /// Signature shared by every cached per-type callback; it mirrors
        /// PerformSensorCallbackForReturnSlow's parameters.
        /// </summary>
        private delegate object FastTaskCallbackDelegate(
            Task task,
            string ruleId,
            object thisObject,
            object[] paramArray,
            object metadata);

        /// <summary>
        /// Builds the cached callback for one task type. It returns null when the type has no
        /// usable result argument or when reflection throws; a non-generic type makes
        /// GetGenericTypeDefinition throw, which the catch below handles.
        /// </summary>
        private FastTaskCallbackDelegate CreateFastTaskCallback(Type type)
        {
            Logger.Trace(() => $"Building fast task callback delegate for type '{Log.Mask(type.FullName)}'.");

            try
            {
                // Task<T> carries its result type as the first generic argument,
                // ContinuationResultTaskFromResultTask<X, Y> as the second one
                var resultIndex = 0;
                // Task<FlushResult> keeps index 0. ContinuationResultTaskFromResultTask<int,
                // FlushResult> switches to index 1, so FlushResult is chosen; every other generic
                // type keeps its first argument.
                if (type.GetGenericTypeDefinition() != typeof(Task<>)
                    && type.Name.StartsWith("ContinuationResultTaskFromResultTask"))
                {
                    resultIndex = 1;
                }

                var genericArguments = type.GenericTypeArguments;
                // Guards against a type with too few generic arguments for the chosen index.
                if (genericArguments.Length < resultIndex + 1)
                {
                    return null;
                }

                var taskArg = genericArguments[resultIndex];
                // Finds the private generic method by name among instance, non-public methods.
                var genericMethod = typeof(TaskEventController)
                                        .GetMethod(nameof(PerformSensorCallbackForReturnFast),
                                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (genericMethod == null)
                {
                    return null;
                }

                // Closes T over the result type, so the continuation it builds returns that result
                // type.
                var methodInfo = genericMethod.MakeGenericMethod(taskArg);

                // At worst, this boils down to an invoke on a constructed generic method at run-time
                return (task, ruleId, thisObject, paramArray, metadata)
                           => methodInfo.Invoke(this, new object[] { task, ruleId, thisObject, paramArray, metadata });
            }
            catch (Exception ex)
            {
                // Any reflection failure is logged and falls through to null, which the slow path
                // treats as "return the task unwrapped".
                Logger.Warn(ex, "Failed to build fast task callback.");
            }

            return null;
        }

        /// <summary>
        /// Non-generic twin of the typed LogTaskStatus, with the same flag gate and fields.
        /// </summary>
        private void LogTaskStatus(Task task, string ruleId, string extraInfo)
        {
            if (!_logWrappedTasks)
            {
                return;
            }
            Logger.Trace($"Task [{task.Id}] {task.Status}, {extraInfo}, " +
                         $"SynchronizationContext {SynchronizationContext.Current?.GetType().Name ?? "<null>"}, " +
                         $"TaskScheduler {TaskScheduler.Current.GetType().Name}, " +
                         $"RuleId {ruleId}");
        }

        /// <summary>
        /// Logs an unhandled task type as a warning with a stack trace. Names outside
        /// AllowedPrefixes are masked, and any failure is swallowed so logging never throws into
        /// the callback.
        /// </summary>
        private void LogUnhandledTaskForTelemetry(object task, string ruleId)
        {
            try
            {
                try
                {
                    // Attempt to construct an Exception object and capture stacktrace
                    // because there are no logs to present in this scenario.
                    throw new UnhandledWrappedTaskException($"Unexpected Task type for RuleId: '{ruleId}', HashCode: {task.GetType().GetHashCode()}");
                }
                catch (UnhandledWrappedTaskException ex)
                {
                    if (task == null)
                    {
                        Logger.Warn(ex, () => $"{nameof(GetWrappedTaskDelegate_Callback)}: Unexpected <null> Task, " +
                                              $"for '{ruleId}");
                        return;
                    }

                    // Don't modify or use the following *object* unless we know
                    // it is a Task.
                    //
                    // This block attempts to strip out potential PII (like connection strings)
                    // from Task<T> object.ToString() which we don't intend to log fully.
                    if (task is Task)
                    {
                        // A non-generic task subtype is logged by namespace and name, for example
                        // "MyApp.Jobs.CustomTask", which gets masked because it matches no allowed
                        // prefix.
                        if (!task.GetType().IsGenericType)
                        {
                            var taskTypeName = task.GetType().Namespace + "." + task.GetType().Name;
                            var shouldMask = !AllowedPrefixes.Any(x => taskTypeName.StartsWith(x, StringComparison.Ordinal));
                            Logger.Warn(ex, () => $"{nameof(GetWrappedTaskDelegate_Callback)}: Unexpected Task type, " +
                                                  $"unable to wrap {(shouldMask ? Log.Mask(taskTypeName) : taskTypeName)} for '{ruleId}");
                            return;
                        }

                        // This should result in only a string containing the Task<>'s inner
                        // types, which won't have connection strings or things like that
                        var taskType = task.GetType().Namespace + "." + task.GetType().Name;
                        // For a generic type, Name includes the arity, for example "Task`1", so
                        // the masking decision covers only the outer type name.
                        var shouldMaskTask = !AllowedPrefixes.Any(x => taskType.StartsWith(x, StringComparison.Ordinal));
                        var taskTypes = task.GetType().GenericTypeArguments;
                        // The argument list is masked only when none of the arguments starts with
                        // an allowed prefix. [MyApp.Foo] is masked; [System.String, MyApp.Foo] is
                        // logged in full.
                        var shouldMaskTaskTypes = !AllowedPrefixes.Any(x
                            => taskTypes.Any(t =>
                                                 t.FullName?.StartsWith(x, StringComparison.Ordinal) == true));
                        // Joins the full names of the generic arguments, such as "System.String,
                        // MyApp.Foo", for the bracketed part of the message.
                        var taskInfo = string.Join(", ", taskTypes.Select(t => t.FullName));
                        Logger.Warn(ex, () => $"{nameof(GetWrappedTaskDelegate_Callback)}: Unexpected Task<T> type, " +
                                              $"unable to wrap {(shouldMaskTask ? Log.Mask(taskType) : taskType)}<{(shouldMaskTaskTypes ? Log.Mask(taskInfo) : taskInfo)}> " +
                                              $"for '{ruleId}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from reflection or masking so that the unhandled-task path
                // still returns normally.
                Logger.Warn(ex, () => $"{nameof(GetWrappedTaskDelegate_Callback)}: Error masking Task name for '{ruleId}'");
            }
        }

        public void Dispose()
        {
            // After unsubscribing, the flag keeps whatever value it last held.
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
