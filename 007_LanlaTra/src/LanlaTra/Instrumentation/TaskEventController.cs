/*
 * Wraps the tasks returned by instrumented methods so that a sensor callback runs once each task
 * finishes, receiving the awaited result when there is one. Initialize registers
 * GetWrappedTaskDelegate_Callback through the delegate helper, and each call to it picks one path
 * per task. A few common Task<T> types use a typed fast path. Some recognised result types use a
 * generic callback that is built by reflection and cached per runtime task type. Non-generic tasks
 * get a void continuation, and anything else is logged and passed through unchanged after the
 * callback gets the task itself. A config flag, kept current through ConfigChanged until Dispose,
 * turns trace logging of task status on and off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.IO;
using System.Collections.Specialized;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Product.Assess;
using NLog;

namespace LanlaTra.Instrumentation
{
    /// <summary>
    /// Handler for task instrumentation.
    /// </summary>
    public class TaskEventController : ISensorPlugin, IDisposable
    {
        private readonly ICallbackDelegateProvider _callbackDelegateProvider;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IConfiguration _configuration;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IPropagatorScope _propagatorScope;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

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
            // Reads the initial value here; OnConfigChanged refreshes it whenever that key changes
            // later.
            _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
            // The subscription holds a reference to this instance until Dispose removes it.
            _configuration.ConfigChanged += OnConfigChanged;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TaskEventController));

        /// <summary>
        /// Consulted only by LogUnhandledTaskForTelemetry, using ordinal prefix matches against
        /// namespace-qualified names.
        /// </summary>
        private IReadOnlyList<string> AllowedPrefixes { get; } = new List<string> { "Telrario.", "System.", "Microsoft." };

        /// <summary>
        /// NotOnCanceled means a cancelled source task cancels the continuation instead of running
        /// it, so Unwrap yields a cancelled task and the sensor callback never fires.
        /// ExecuteSynchronously runs the continuation on the thread that completed the source task.
        /// </summary>
        private const TaskContinuationOptions ContinuationOptions = TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously;

        // Constants for Task names
        private const string TaskOfTPrefix = "System.Threading.Tasks.Task`1";
        /// <summary>
        /// The three constants below are matched by IsSuitableVoidTask against generic argument
        /// names and runtime type names.
        /// </summary>
        private const string VoidTaskResult = "System.Threading.Tasks.VoidTaskResult";
        private const string ContinuationTaskFromTask = "System.Threading.Tasks.ContinuationTaskFromTask";
        private const string ContinuationTaskFromResultTaskPrefix = "System.Threading.Tasks.ContinuationTaskFromResultTask`1";

        // This is where we cache FastTaskCallbacks so we only create them once per Task type.
        private readonly ConcurrentDictionary<Type, FastTaskCallbackDelegate> _taskCallbackCache = new ConcurrentDictionary<Type, FastTaskCallbackDelegate>();

        // This is turned on and off by config
        private bool _logWrappedTasks;

        /// <summary>
        /// Re-reads the flag only when the changed keys include it; other config changes leave it
        /// as is.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("agent.dotnet.debug.log_wrapped_tasks"))
            {
                _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
            }
        }

        /// <summary>
        /// The scope flag is raised only for the duration of the delegate registration. Cast and
        /// delegate-helper failures are logged and swallowed, so the plugin keeps running without
        /// task wrapping.
        /// </summary>
        public void Initialize()
        {
            _propagatorScope.IsInsideAsyncLocalScope = true;
            try
            {
                _delegateHelper.CreateAndPopulateWrappedDataflowDelegate("GetWrappedTaskDelegate", GetWrappedTaskDelegate_Callback, true);
            }
            catch (InvalidCastException e)
            {
                Logger.Error(e, "Could not set TaskEventController delegate fields. Some propagation with Task signatures might be missing.");
            }
            catch (DelegateHelperException e)
            {
                Logger.Error(e, "Could not set TaskEventController delegate fields. Some propagation with Task signatures might be missing.");
            }
            _propagatorScope.IsInsideAsyncLocalScope = false;
        }

        /// <summary>
        /// Returns either a wrapper task that completes with the source task's outcome after the
        /// sensor callback has run, the original task, or null for a null task.
        /// </summary>
        public object GetWrappedTaskDelegate_Callback(string ruleId, object task, object thisObject, object[] paramArray, object metadata)
        {
            // The scope is disposed when this method returns, so it covers the wiring. A
            // continuation that runs later, after the source task completes, runs outside it.
            using (_assessScopeHelper.StartScope(setCurrentFlow: true))
            {
                _telrarioMiniProfilerSensorProvider.GetWrappedTaskDelegateCallback();
                // A null task is logged and yields null; the sensor callback is not invoked.
                if (task == null)
                {
                    Logger.Warn(() => $"{nameof(GetWrappedTaskDelegate_Callback)}: Invalid parameters, task: {task?.ToString() ?? "<null>"}");
                    return null;
                }

                // Perform a quick inventory to avoid the overhead of reflection.
                // Adding a type here lets us avoid using the Type cache.
                if (task is Task<string> tString)
                {
                    return PerformSensorCallbackForReturnFast(tString, ruleId, thisObject, paramArray, metadata);
                }
                else if (task is Task<byte[]> tdByteArray)
                {
                    return PerformSensorCallbackForReturnFast(tdByteArray, ruleId, thisObject, paramArray, metadata);
                }
                else if (task is Task<Stream> tdStream)
                {
                    return PerformSensorCallbackForReturnFast(tdStream, ruleId, thisObject, paramArray, metadata);
                }
                else if (task is Task<object> tdObject)
                {
                    // Task<T> is a class and not covariant, so this matches only tasks whose
                    // result type is declared as object. A Task<string> would already have been
                    // caught above.
                    return PerformSensorCallbackForReturnFast(tdObject, ruleId, thisObject, paramArray, metadata);
                }
                else if (task is Task<int> tdInt)
                {
                    return PerformSensorCallbackForReturnFast(tdInt, ruleId, thisObject, paramArray, metadata);
                }
                else if (task is Task<NameValueCollection> tdNameValueCollection)
                {
                    return PerformSensorCallbackForReturnFast(tdNameValueCollection, ruleId, thisObject, paramArray, metadata);
                }
                else if (task is Task taskType)
                {
                    // Avoid Typecheck for known ruleIds

                    if (ruleId.Contains("System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadSingleMessageAsync<M>(")
                        || ruleId.Contains(
                            "System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadStreamMessageAsync<M>(")
                    )
                    {
                        // These are known to be generic tasks, so go through PerformSensorCallbackForReturnSlow
                        return PerformSensorCallbackForReturnSlow(taskType, ruleId, thisObject, paramArray, metadata);
                    }

                    // Start by using Reflection and get out of here as soon as possible.
                    if (IsDbDataReaderTask(taskType))
                    {
                        // Matches any task whose first generic argument derives from DbDataReader,
                        // via the cached reflective callback.
                        return PerformSensorCallbackForReturnSlow(taskType, ruleId, thisObject, paramArray, metadata);
                    }

                    // Each IsExpectedTask check also accepts result types that derive from the
                    // named class.
                    if (IsExpectedTask(taskType, "Microsoft.AspNetCore.Mvc.Formatters.InputFormatterResult"))
                    {
                        return PerformSensorCallbackForReturnSlow(taskType, ruleId, thisObject, paramArray, metadata);
                    }

                    if (IsExpectedTask(taskType, "GraphQL.ExecutionResult"))
                    {
                        return PerformSensorCallbackForReturnSlow(taskType, ruleId, thisObject, paramArray, metadata);
                    }

                    if (IsExpectedTask(taskType, "System.IO.Pipelines.FlushResult") ||
                        IsExpectedTask(taskType, "System.IO.Pipelines.ReadResult"))
                    {
                        return PerformSensorCallbackForReturnSlow(taskType, ruleId, thisObject, paramArray, metadata);
                    }

                    // Must come after the typed checks, because it accepts every task type with no
                    // Task`1 in its base chain.
                    if (IsSuitableVoidTask(taskType))
                    {
                        return PerformSensorCallbackForVoid(ruleId, taskType, thisObject, paramArray, metadata);
                    }
                }

                // Also reached by objects that are not Task at all, and by generic tasks that
                // match none of the checks above.
                LogUnhandledTaskForTelemetry(task, ruleId);

                // If we don't have a Task type (that we need to wrap), just let it flow out the original
                _callbackDelegateProvider.SensorCallbackDelegate?.Invoke(ruleId, task, thisObject, paramArray, metadata);
                // The sensor callback has already been handed the task object itself rather than a
                // result.
                return task;
            }
        }

        private Task<T> PerformSensorCallbackForReturnFast<T>(Task<T> task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            // ContinueWith produces a Task<Task<T>>; Unwrap flattens it to a Task<T> that
            // completes when the inner async method does.
            LogTaskStatus(task, ruleId, "wiring up Continuation");
            return task.ContinueWith<Task<T>>(PerformSensorCallbackAsync, ContinuationOptions).Unwrap();

            async Task<T> PerformSensorCallbackAsync(Task<T> t)
            {
                // With ExecuteSynchronously, t is already complete here, so the await does not
                // suspend.
                LogTaskStatus(t, ruleId, "inside Continuation");
                // If t faulted, await rethrows, so the callback is skipped and the returned task
                // faults with the same exception.
                var result = await t;

                _callbackDelegateProvider.SensorCallbackDelegate?.Invoke(ruleId, result, thisObject, paramArray, metadata);
                return result;
            }
        }

        private object PerformSensorCallbackForReturnSlow(Task task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            // GetOrAdd caches one delegate per runtime type, including null for types it could not
            // build, so later tasks of that type skip reflection. The ?? task returns them
            // unwrapped and without a callback.
            return _taskCallbackCache.GetOrAdd(task.GetType(), CreateFastTaskCallback)?.Invoke(task, ruleId, thisObject, paramArray, metadata) ?? task;
        }


        private Task PerformSensorCallbackForVoid(string ruleId, Task task, object thisObject, object[] paramArray, object metadata)
        {
            LogTaskStatus(task, ruleId, "wiring up Continuation");
            // Same wiring as the fast path, but the unwrapped task carries no result.
            return task.ContinueWith<Task>(PerformSensorCallbackAsync, ContinuationOptions).Unwrap();

            async Task PerformSensorCallbackAsync(Task t)
            {
                LogTaskStatus(t, ruleId, "inside Continuation");
                await t;
                // Passes the task itself, since a void task has no result to report.
                _callbackDelegateProvider.SensorCallbackDelegate?.Invoke(ruleId, task, thisObject, paramArray, metadata);
            }
        }

        /// <summary>
        /// Checks run from cheapest to most costly, and any one of them returning true accepts the
        /// task.
        /// </summary>
        public static bool IsSuitableVoidTask(Task task)
        {
            var type = task.GetType();
            // A plain Task derives directly from object.
            if (type.BaseType == typeof(object))
            {
                return true;
            }

            // Accepts generic tasks whose first argument is VoidTaskResult, such as
            // Task<VoidTaskResult>.
            var generics = type.GenericTypeArguments;
            if (generics.Length != 0 &&
                generics[0].FullName.Contains(VoidTaskResult))
            {
                return true;
            }

            if ((type.FullName ?? "").StartsWith(ContinuationTaskFromTask, StringComparison.Ordinal) ||
                (type.FullName ?? "").StartsWith(ContinuationTaskFromResultTaskPrefix, StringComparison.Ordinal))
            {
                return true;
            }

            // Walks from the runtime type up to object. For example, a subclass of Task<int> finds
            // Task`1 and yields false, while a type deriving only from Task yields true.
            var foundTProp = false;
            foreach (var i in GetInheritanceHierarchy(type))
            {
                var iFullName = i.FullName;
                var iFullNameStartsWithFlag = iFullName != null
                    ? iFullName.StartsWith(TaskOfTPrefix, StringComparison.Ordinal)
                    : false;
                if (iFullNameStartsWithFlag)
                {
                    foundTProp = true;
                    break;
                }
            }
            if (!foundTProp)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the first generic argument of the runtime type is checked; non-generic tasks return
        /// false.
        /// </summary>
        public static bool IsDbDataReaderTask(Task task)
        {
            var generics = task.GetType().GenericTypeArguments;
            if (generics.Length >= 1)
            {
                return (typeof(DbDataReader)).IsAssignableFrom(generics[0]);
            }
            return false;
        }

        /// <summary>
        /// Compares the exact FullName of the first generic argument and each of its base classes;
        /// interfaces are not considered. For Task&lt;D&gt;, where D derives from
        /// GraphQL.ExecutionResult, the walk D → ExecutionResult matches.
        /// </summary>
        public static bool IsExpectedTask(Task task, string expectedType)
        {
            var generics = task.GetType().GenericTypeArguments;
            if (generics.Length < 1)
            {
                return false;
            }
            return GetInheritanceHierarchy(generics[0]).FirstOrDefault(i => i.FullName == expectedType) != null;
        }

        /// <summary>
        /// Yields the type itself first, then each base class, stopping after object, whose
        /// BaseType is null.
        /// </summary>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
                yield return current;
        }


        /// <summary>
        /// Overload resolution picks this version for Task&lt;T&gt; arguments, adding the result
        /// type name; both overloads return at once when the flag is off.
        /// </summary>
        private void LogTaskStatus<T>(Task<T> task, string ruleId, string extraInfo)
        {
            if (!_logWrappedTasks)
            {
                return;
            }

            var syncContext = SynchronizationContext.Current;
            var syncContextMessage = syncContext?.GetType().Name ?? "<null>";

            Logger.Trace($"Task<{typeof(T).Name}> [{task.Id}] {task.Status}, {extraInfo}, " +
                         $"SynchronizationContext {syncContextMessage}, TaskScheduler {TaskScheduler.Current.GetType().Name}, RuleId {ruleId}");
        }


        /// <summary>
        /// Builds a callback that calls the generic <see cref="PerformSensorCallbackForReturnFast{T}"/>
        /// with the result type of the given Task type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private FastTaskCallbackDelegate CreateFastTaskCallback(Type type)
        {
            Type typeT = default;
            MethodInfo methodInfo = default;
            Logger.Trace(() => $"Building fast task callback delegate for type '{type.FullName.Mask()}'.");
            try
            {
                // GetGenericTypeDefinition throws for non-generic types; the catch below turns
                // that into a null delegate.
                var isGeneric = type.GetGenericTypeDefinition() == typeof(Task<>);

                var typeTIndex = 0;
                // For type names starting with ContinuationResultTaskFromResultTask, the result
                // type is taken from the second generic argument instead of the first.
                if (!isGeneric && type.Name.StartsWith("ContinuationResultTaskFromResultTask"))
                {
                    typeTIndex = 1;
                }

                var typeArgs = type.GenericTypeArguments;
                // For example, if index 1 is needed but the type has one argument, the length 1 is
                // less than 2, so null is returned.
                if (typeArgs.Length < typeTIndex + 1)
                {
                    return null;
                }

                typeT = typeArgs[typeTIndex];

                // Finds the private generic fast-path method by name; it is the only method with
                // that name, so the lookup is unambiguous.
                methodInfo = typeof(TaskEventController).GetMethod(
                    nameof(PerformSensorCallbackForReturnFast), BindingFlags.Instance | BindingFlags.NonPublic);

                if (methodInfo == null)
                {
                    return null;
                }
                // Closes the method over the result type, e.g. Task<ReadResult> gives
                // PerformSensorCallbackForReturnFast<ReadResult>.
                methodInfo = methodInfo.MakeGenericMethod(typeT);

                // Each call goes through MethodInfo.Invoke with a fresh argument array; exceptions
                // from the target arrive wrapped in TargetInvocationException.
                return (task, ruleId, thisObject, paramArray, metadata) => methodInfo.Invoke(this, new object[] { task, ruleId, thisObject, paramArray, metadata });
            }
            catch (Exception e)
            {
                // The null returned here is cached by GetOrAdd, so the build is not retried for
                // this type.
                Logger.Warn(e, "Failed to build fast task callback.");
                return null;
            }

        }

        /// <summary>
        /// If LogWrappedTasks is true, write the status of the task to the logger.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="ruleId"></param>
        /// <param name="extraInfo"></param>
        private void LogTaskStatus(Task task, string ruleId, string extraInfo)
        {
            if (!_logWrappedTasks)
            {
                return;
            }

            var syncContext = SynchronizationContext.Current;
            var syncContextMessage = syncContext?.GetType().Name ?? "<null>";

            Logger.Trace($"Task [{task.Id}] {task.Status}, {extraInfo}, " +
                         $"SynchronizationContext {syncContextMessage}, TaskScheduler {TaskScheduler.Current.GetType().Name}, RuleId {ruleId}");
        }

        /// <summary>
        /// Logs an error with exception telemetry when the agent encounters a task that it doesn't support.
        /// </summary>
        /// <param name="task">Unsupported task.</param>
        /// <param name="ruleId">Rule from callback</param>
        private void LogUnhandledTaskForTelemetry(object task, string ruleId)
        {
            try
            {
                try
                {
                    // Throwing and catching at once gives the warning an exception object with a
                    // stack trace for telemetry.
                    throw new UnhandledWrappedTaskException(
                        $"Unexpected Task type for RuleId: '{ruleId}', HashCode: {task.GetType().GetHashCode()}");
                }
                catch (UnhandledWrappedTaskException uwte)
                {
                    if (task == null)
                    {
                        Logger.Warn(uwte, () => "GetWrappedTaskDelegate_Callback: Unexpected <null> Task, for '" + ruleId);
                    }
                    else if (task is Task)
                    {
                        if (task.GetType().IsGenericType) // Task<T> case going down here
                        {
                            // Name keeps the arity suffix, e.g. Task`1, and the namespace is
                            // joined with a dot.
                            var taskType = task.GetType().Namespace + "." + task.GetType().Name;
                            // Type names outside the Telrario, System and Microsoft namespaces are
                            // masked before logging, so names from application code never appear
                            // in plain text.
                            var shouldMaskTask = !AllowedPrefixes.Any(x => taskType.StartsWith(x, StringComparison.Ordinal));

                            var taskTypes = task.GetType().GenericTypeArguments;
                            var shouldMaskTaskTypes =
                                !AllowedPrefixes.Any(x => taskTypes.Any(t => t.FullName?.StartsWith(x, StringComparison.Ordinal) == true));
                            var taskInfo = string.Join(", ", taskTypes.Select(t => t.FullName));

                            Logger.Warn(uwte, () => "GetWrappedTaskDelegate_Callback: Unexpected Task<T> type, " +
                                                    $"unable to wrap {(shouldMaskTask ? taskType.Mask() : taskType)}" +
                                                    $"<{(shouldMaskTaskTypes ? taskInfo.Mask() : taskInfo)}" +
                                                    $"> for '{ruleId}");
                        }
                        else // Task case going down here
                        {
                            var taskType = task.GetType().Namespace + "." + task.GetType().Name;
                            var shouldMask = !AllowedPrefixes.Any(x => taskType.StartsWith(x, StringComparison.Ordinal));

                            Logger.Warn(uwte, () => "GetWrappedTaskDelegate_Callback: Unexpected Task type, " +
                                                    $"unable to wrap {(shouldMask ? taskType.Mask() : taskType)} for '{ruleId}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The outer catch keeps any logging or masking failure from reaching
                // GetWrappedTaskDelegate_Callback.
                Logger.Warn(e, () => "GetWrappedTaskDelegate_Callback: Error masking Task name for '" + ruleId + "'");
            }
        }


        /// <summary>
        /// After this, config changes no longer update the logging flag of this instance.
        /// </summary>
        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }

        /// <summary>
        /// Shape of the cached reflective callbacks, mirroring PerformSensorCallbackForReturnFast
        /// with an untyped Task and an object result.
        /// </summary>
        private delegate object FastTaskCallbackDelegate(Task task, string ruleId, object thisObject, object[] paramArray, object metadata);
    }
}
