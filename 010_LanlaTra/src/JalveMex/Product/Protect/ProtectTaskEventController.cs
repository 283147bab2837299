using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Product.Protect;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using NLog;

namespace JalveMex.Product.Protect
{
    /// <summary>
    /// This class wraps the protect callback so we can potentially wrap the Task object in our own
    /// </summary>
    public class ProtectTaskEventController : ISensorPlugin, IDisposable
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ProtectTaskEventController");

        private readonly ConcurrentDictionary<Type, FastTaskCallbackDelegate> _taskCallbackCache =
            new ConcurrentDictionary<Type, FastTaskCallbackDelegate>();

        private readonly IProtectCallbackDelegateProvider _protectCallbackDelegateProvider;
        private readonly IProtectManager _protectManager;
        private readonly SensorsInitState _sensorInitState;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IConfiguration _configuration;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IPropagatorScope _propagatorScope;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        private bool _logWrappedTasks;

        /// <summary>
        /// ExecuteSynchronously runs the protect check on the thread that completed the hooked
        /// task, so it keeps that logical context. NotOnCanceled means a canceled task gets no
        /// check, and its returned wrapper ends canceled.
        /// </summary>
        private const TaskContinuationOptions ContinuationOptions =
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled;

        /// <summary>
        /// These are the namespace prefixes whose type names are logged in plain text. All other
        /// names go through Log.Mask.
        /// </summary>
        private IReadOnlyList<string> AllowedPrefixes { get; } = new List<string>
        {
            "Telrario.",
            "System.",
            "Microsoft."
        };

        public ProtectTaskEventController(
            IProtectCallbackDelegateProvider protectCallbackDelegateProvider,
            SensorsInitState sensorInitState,
            IProtectManager protectManager,
            IPropagatorScope propagatorScope,
            IAssessScopeHelper assessScopeHelper,
            IDelegateHelper delegateHelper,
            IConfiguration configuration,
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
        {
            _protectCallbackDelegateProvider = protectCallbackDelegateProvider;
            _sensorInitState = sensorInitState;
            _protectManager = protectManager;
            _delegateHelper = delegateHelper;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _configuration = configuration;
            _propagatorScope = propagatorScope;
            // The flag is read once here and refreshed on config change. LogTaskStatus then checks
            // a field instead of querying configuration for each task.
            _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
            _assessScopeHelper = assessScopeHelper;
            // This subscription is removed in Dispose. Without it, the configuration source would
            // keep this instance alive.
            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny(new[] { "agent.dotnet.debug.log_wrapped_tasks" }))
            {
                _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
            }
        }

        public void Initialize()
        {
            // The scope flag is set only while the delegate is being created and populated. It is
            // cleared again afterwards whether or not creation succeeded.
            _propagatorScope.IsInsideAsyncLocalScope = true;

            try
            {
                // Populate failures are logged and not rethrown. In that case the ValueTask hook
                // is simply left without this callback.
                _delegateHelper.CreateAndPopulateWrappedDataflowDelegate("ProtectValueTaskEventDelegate",
                    ProtectValueTaskDelegate_Callback, true);
            }
            catch (InvalidCastException ex)
            {
                Logger.Error(ex, "Could not set ProtectTaskEventController delegate fields. Some propagation with Task signatures might be missing.");
            }
            catch (DelegateHelperException ex)
            {
                Logger.Error(ex, "Could not set ProtectTaskEventController delegate fields. Some propagation with Task signatures might be missing.");
            }

            _propagatorScope.IsInsideAsyncLocalScope = false;
        }

        /// <summary>
        /// Callback for ValueTask based Task types. Wraps the task to refresh it's context.
        /// The return value of this function is ignored.
        /// </summary>
        /// <param name="ruleId">The id of the rule performing callback</param>
        /// <param name="task">Task</param>
        /// <param name="paramArray">Array of parameters from instrumented method</param>
        /// <param name="metadata">Packed object of sensor related metadata</param>
        public object ProtectValueTaskDelegate_Callback(string ruleId, object task, object thisObject, object[] paramArray, object metadata)
        {
            // Bail out without a result outside a protect event, or when the application or event
            // is ignored. The return value is ignored by the hook anyway.
            if (_sensorInitState.ShouldIgnoreApplication || !ProtectScopeHelper.IsInsideProtectEvent ||
                _protectManager.ShouldIgnoreEvent())
            {
                return null;
            }

            // The assess scope is open for the rest of this callback. It covers the wrapping paths
            // and the synchronous callback alike.
            using var __ = _assessScopeHelper.StartScope(true);

            _telrarioMiniProfilerSensorProvider.GetWrappedTaskDelegateCallback();

            if (task == null)
            {
                // The protect scope is entered before logging here and in the other logging paths.
                // The agent's own logging then takes place inside a protect scope.
                using var _ = new ProtectScopeHelper();
                Logger.Warn(() => $"{nameof(ProtectValueTaskDelegate_Callback)}: Invalid parameters, task: {task ?? "<null>"}");
                return null;
            }

            // Only the two gRPC message readers are wrapped, and only when the value is a Task.
            // Every other result is checked synchronously below, as it stands and without waiting.
            if ((task is Task t) &&
                ruleId.Contains("System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadSingleMessageAsync<M>("))
            {
                return PerformSensorCallbackForReturnSlow(t, ruleId, thisObject, paramArray, metadata);
            }
            if ((task is Task t2) &&
                ruleId.Contains("System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadStreamMessageAsync<M>("))
            {
                return PerformSensorCallbackForReturnSlow(t2, ruleId, thisObject, paramArray, metadata);
            }


            // This protect scope wraps the telemetry logging and the after-event callback in the
            // path for types that are not wrapped.
            using var __2 = new ProtectScopeHelper();

            // Reaching this point means the value was not wrapped. The warning is logged on every
            // such call, before the protect check runs.
            LogUnhandledTaskForTelemetry(task, ruleId);

            var callback = _protectCallbackDelegateProvider.ProtectAfterEventDelegate;
            if (callback == null)
            {
                // With no protect callback registered, the task passes through unchanged.
                return task;
            }

            callback(ruleId, task, thisObject, paramArray, metadata);
            return task;
        }

        /// <summary>
        /// This is the 'fast' way to support callbacks for Task-based returns.
        /// But can only be done through reflection at runtime especially in static typed scenarios.
        /// This method makes use of generics to strongly type the callback.
        /// The result of the method is a reference to our hooking conduit. But the continuation
        /// of that task is attached to the calling Task allowing us to verify the proper
        /// logical thread context is maintained.
        /// 
        /// The generic construction of this method it is created through the 'Slow' process 
        /// through the class level method 'CreateFastTaskCallback'.
        /// </summary>
        /// <typeparam name="T">The unspecified grounded type on the wrapped Task</typeparam>
        /// <param name="task">The task of the method in calling code</param>
        /// <param name="ruleId">The id of the rule performing callback</param>
        /// <param name="paramArray">Array of parameters from instrumented method</param>
        /// <param name="metadata">Packed object of sensor related metadata</param>
        /// <returns>The same task that was passed, or a new task that was resumed on the propagator task continuation.</returns>
        private Task<T> PerformSensorCallbackForReturnFast<T>(Task<T> task, string ruleId, object thisObject,
            object[] paramArray, object metadata)
        {
            LogTaskStatus(task, ruleId, "wiring up Continuation");

            // return a task that waits for completion before calling protect
            return task.ContinueWith(async t =>
            {
                LogTaskStatus(task, ruleId, "inside Continuation");
                // Awaiting the already-finished antecedent yields its result, or rethrows its
                // exception. A fault therefore faults the returned task, and the protect callback
                // is skipped.
                var innerTask = await t;

                var callback = _protectCallbackDelegateProvider.ProtectAfterEventDelegate;
                if (callback == null)
                {
                    return innerTask;
                }

                callback(ruleId, innerTask, thisObject, paramArray, metadata);
                return innerTask;
            }, ContinuationOptions).Unwrap(); // return our task that will wrap the Task returned by the caller. Seems weird, doesn't it? Exec continues into the continuation on our task following the caller.
        }

        /// <summary>
        /// This is the 'Slow' way of generating a callback for methods that deal with Task based returns
        /// Because the code path is dependent on Generics AND Methods with generics cannot be overloaded
        /// in an exhaustive type system, we must construct this support through Reflection/Emit
        /// at runtime. The 'slow' part is that reflection/emit are slow but the caching does smooth that out
        /// at scale.
        /// </summary>
        /// <param name="task">The task of the method in calling code</param>
        /// <param name="ruleId">The id of the rule performing callback</param>
        /// <param name="paramArray">Array of parameters from instrumented method</param>
        /// <param name="metadata">Packed object of sensor related metadata</param>
        /// <returns>The same task that was passed, or a new task that was resumed on the propagator task continuation.</returns>
        private object PerformSensorCallbackForReturnSlow(Task task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            // GetOrAdd also caches a null result. A type that failed to build is never retried,
            // and from then on its task is returned unwrapped.
            var fastTaskCallback = _taskCallbackCache.GetOrAdd(task.GetType(), CreateFastTaskCallback);
            if (fastTaskCallback == null)
            {
                return task;
            }

            // A null from the delegate falls back to the original task, so the caller always gets
            // a task back.
            return fastTaskCallback(task, ruleId, thisObject, paramArray, metadata) ?? task;
        }

        private void LogTaskStatus<T>(Task<T> task, string ruleId, string extraInfo)
        {
            // This exits before any formatting or scope work when wrapped-task logging is off,
            // since it runs once or twice for every wrapped task.
            if (!_logWrappedTasks)
            {
                return;
            }

            using var _ = new ProtectScopeHelper();
            Logger.Trace(
                "Task<{0}> [{1}] {2}, {3}, {4}{5}, TaskScheduler {6}, RuleId {7}",
                typeof(T).Name,
                task.Id,
                task.Status,
                extraInfo,
                "SynchronizationContext ",
                SynchronizationContext.Current?.GetType().Name ?? "<null>",
                TaskScheduler.Current.GetType().Name,
                ruleId);
        }

        /// <summary>
        /// Creates a delegate that helps bind up reflection invoke for release build
        /// 
        /// This work gets complicated since we are dealing with exhaustive type systems.
        /// We are borrowing some of the patterns used in the 'fast' callbacks which include
        /// making sure the signatures match in what the CLR accepts.
        /// 
        /// This becomes a lot easier for us if we create different callbacks for Task, or Task&lt;T&gt;
        /// since the code path of our continuation differs. We need to wrap up newly
        /// created Task from the caller so we have a opportunity to inject into the execution path.
        /// </summary>
        /// <param name="type">The Task type from the caller</param>
        /// <returns>A new delegate that supports Task and Task&lt;T&gt;</returns>
        private FastTaskCallbackDelegate CreateFastTaskCallback(Type type)
        {
            using var _ = new ProtectScopeHelper();
            Logger.Trace(() => $"Building fast task callback delegate for type '{Log.Mask(type.FullName)}'.");

            try
            {
                var genericIndex = 0;
                // Tasks built by ContinueWith on a Task<T> carry the antecedent's type as their
                // first generic argument and their own result as the second. Index 1 selects the
                // result in that case, and index 0 is used for Task<T> and other subclasses.
                if (type.GetGenericTypeDefinition() != typeof(Task<>) &&
                    type.Name.StartsWith("ContinuationResultTaskFromResultTask"))
                {
                    genericIndex = 1;
                }

                var genericTypes = type.GenericTypeArguments;

                // Guards against non-generic or too-short argument lists. For example, a
                // ContinuationResultTaskFromResultTask with two arguments passes at genericIndex 1
                // (2 >= 2).
                if (genericTypes.Length >= genericIndex + 1)
                {
                    // of all classes that could subclass Task<>
                    // Find the generic type which specializes the Task<T> class
                    // i.e. class TaskServiceGeneric<TResult> : Task<TResult>
                    // https://msdn.microsoft.com/en-us/library/dd270696(v=vs.110).aspx

                    var resultType = genericTypes[genericIndex];
                    var methodInfo = typeof(ProtectTaskEventController).GetMethod(
                        nameof(PerformSensorCallbackForReturnFast),
                        BindingFlags.Instance | BindingFlags.NonPublic);

                    if (methodInfo != null)
                    {
                        var reflectionObject = new
                        {
                            methodInfo = methodInfo.MakeGenericMethod(resultType),
                            type
                        };

                        // The generic method is closed once per task type and captured here. Each
                        // later call costs one reflective Invoke rather than a new
                        // MakeGenericMethod.
                        return (task, ruleId, thisObject, paramArray, metadata) =>
                            reflectionObject.methodInfo.Invoke(this,
                                new[] { task, ruleId, thisObject, paramArray, metadata });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to build fast task callback.");
            }

            return null;
        }

        private void LogTaskStatus(Task task, string ruleId, string extraInfo)
        {
            if (!_logWrappedTasks)
            {
                return;
            }

            Logger.Trace(
                "Task [{0}] {1}, {2}, {3}{4}, TaskScheduler {5}, RuleId {6}",
                task.Id,
                task.Status,
                extraInfo,
                "SynchronizationContext ",
                SynchronizationContext.Current?.GetType().Name ?? "<null>",
                TaskScheduler.Current.GetType().Name,
                ruleId);
        }

        private void LogUnhandledTaskForTelemetry(object task, string ruleId)
        {
            try
            {
                // The exception is thrown and caught only so the warning carries an exception
                // object with a stack trace. It is never allowed to escape.
                try
                {
                    throw new UnhandledWrappedTaskException(
                        $"Unexpected Task type for RuleId: '{ruleId}', HashCode: {task.GetType().GetHashCode()}");
                }
                catch (UnhandledWrappedTaskException ex)
                {
                    if (task == null)
                    {
                        Logger.Warn(ex, () =>
                            $"{nameof(ProtectValueTaskDelegate_Callback)}: Unexpected <null> Task, for '{ruleId}");
                    }
                    else if (task is Task)
                    {
                        if (task.GetType().IsGenericType)
                        {
                            var taskType = task.GetType().Namespace + "." + task.GetType().Name;
                            // Type names are masked in the log unless they begin with one of the
                            // allowed framework prefixes. The comparison is ordinal and
                            // case-sensitive.
                            var shouldMaskTask = !AllowedPrefixes.Any(x => taskType.StartsWith(x, StringComparison.Ordinal));
                            var taskTypes = task.GetType().GenericTypeArguments;
                            // The generic arguments are left unmasked if any one of them matches
                            // an allowed prefix. When none do, the whole joined list is masked.
                            var shouldMaskTaskTypes = !AllowedPrefixes.Any(x => taskTypes.Any(t => t.FullName?.StartsWith(x, StringComparison.Ordinal) ?? false));
                            var taskInfo = string.Join(", ", taskTypes.Select(t => t.FullName));

                            Logger.Warn(ex, () =>
                                $"{nameof(ProtectValueTaskDelegate_Callback)}: Unexpected Task<T> type, " +
                                $"unable to wrap {(shouldMaskTask ? Log.Mask(taskType) : taskType)}" +
                                $"<{(shouldMaskTaskTypes ? Log.Mask(taskInfo) : taskInfo)}> for '{ruleId}");
                        }
                        else
                        {
                            var taskType = task.GetType().Namespace + "." + task.GetType().Name;
                            var shouldMask = !AllowedPrefixes.Any(x => taskType.StartsWith(x, StringComparison.Ordinal));

                            Logger.Warn(ex, () =>
                                $"{nameof(ProtectValueTaskDelegate_Callback)}: Unexpected Task type, " +
                                $"unable to wrap {(shouldMask ? Log.Mask(taskType) : taskType)} for '{ruleId}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, () => $"{nameof(ProtectValueTaskDelegate_Callback)}: Error masking Task name for '{ruleId}'");
            }
        }

        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }

        private delegate object FastTaskCallbackDelegate(Task task, string ruleId, object thisObject, object[] paramArray, object metadata);
    }
}
