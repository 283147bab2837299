/*
 * Hooks the asynchronous return values of instrumented methods so that the protect after-event
 * delegate sees them. Initialize registers ProtectValueTaskDelegate_Callback with the delegate
 * helper. Each call passes guard checks, then takes one of two paths. For gRPC message-read tasks
 * it returns a typed continuation that reports the awaited result; otherwise it reports the task
 * object itself and logs its type for telemetry. Typed continuations are built by reflection once
 * per runtime task type and kept in _taskCallbackCache. The log_wrapped_tasks setting is read at
 * construction and refreshed from ConfigChanged until Dispose unsubscribes.
 */
using NLog;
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
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Product.Assess;
using Log = DalteNo.Logs.Log;

namespace LanlaTra.Product.Protect
{
    public class ProtectTaskEventController : ISensorPlugin, IDisposable
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ProtectTaskEventController");

        private readonly IProtectCallbackDelegateProvider _protectCallbackDelegateProvider;
        private readonly IProtectManager _protectManager;
        private readonly Model.SensorsInitState _sensorInitState;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IConfiguration _configuration;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IPropagatorScope _propagatorScope;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        /// <summary>
        /// Gates the trace output of LogTaskStatus; it is written only by the constructor and
        /// OnConfigChanged.
        /// </summary>
        private bool _logWrappedTasks;
        /// <summary>
        /// Continuations run inline on the thread that completes the antecedent. They do not run
        /// when the antecedent is canceled, and the continuation task then ends canceled too.
        /// </summary>
        private const TaskContinuationOptions ContinuationOptions = TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled;
        /// <summary>
        /// Keyed by the runtime task type. A null from CreateFastTaskCallback is cached as well, so
        /// a type that fails once is not rebuilt.
        /// </summary>
        private readonly ConcurrentDictionary<Type, FastTaskCallbackDelegate> _taskCallbackCache = new ConcurrentDictionary<Type, FastTaskCallbackDelegate>();
        /// <summary>
        /// Matched with ordinal StartsWith, so "System.Threading.Tasks.Task`1" counts as allowed
        /// while "App.Jobs.Job" does not.
        /// </summary>
        private IReadOnlyList<string> AllowedPrefixes { get; } = new List<string> { "Telrario.", "System.", "Microsoft." };

        public ProtectTaskEventController(IProtectCallbackDelegateProvider protectCallbackDelegateProvider,
                                          Model.SensorsInitState sensorInitState,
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
            _propagatorScope = propagatorScope;
            _assessScopeHelper = assessScopeHelper;
            _delegateHelper = delegateHelper;
            _configuration = configuration;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
            // The handler keeps a reference to this instance until Dispose removes it.
            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only a change to this one key re-reads the flag; other configuration changes leave
            // it as it is.
            if (e.ChangedContainsAny(new[] { "agent.dotnet.debug.log_wrapped_tasks" }))
            {
                _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
            }
        }

        public void Initialize()
        {
            // The flag is set only for the registration call and cleared right after it.
            _propagatorScope.IsInsideAsyncLocalScope = true;

            try
            {
                _delegateHelper.CreateAndPopulateWrappedDataflowDelegate("ProtectValueTaskEventDelegate", ProtectValueTaskDelegate_Callback, true);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is DelegateHelperException)
            {
                // Only these two exception kinds are caught, leaving the delegate unregistered;
                // any other exception propagates out of Initialize.
                Logger.Error(ex, $"Could not set {nameof(ProtectTaskEventController)} delegate fields. Some propagation with Task signatures might be missing.");
            }

            _propagatorScope.IsInsideAsyncLocalScope = false;
        }

        public object ProtectValueTaskDelegate_Callback(string ruleId, object task, object thisObject, object[] paramArray, object metadata)
        {
            // The three guards run before any assess scope is started, so returning null on them
            // costs no scope work.
            if (_sensorInitState.ShouldIgnoreApplication)
            {
                return null;
            }

            if (!ProtectScopeHelper.IsInsideProtectEvent)
            {
                return null;
            }

            if (_protectManager.ShouldIgnoreEvent())
            {
                return null;
            }

            // The scope is disposed in the finally block on every path out of the try, including
            // early returns and exceptions.
            var assessScope = _assessScopeHelper.StartScope(true);

            try
            {
                _telrarioMiniProfilerSensorProvider.GetWrappedTaskDelegateCallback();

                // A null task yields null after a warning, the same result as the guard paths.
                if (task is null)
                {
                    using var scope = new ProtectScopeHelper();
                    Logger.Warn(() => $"{nameof(ProtectValueTaskDelegate_Callback)}: Invalid parameters, task: {task ?? "<null>"}");
                    return null;
                }

                if (task is Task taskBase)
                {
                    // Only the gRPC message-read methods, matched by a substring of the rule id,
                    // take the continuation path. Every other Task, and every non-Task value,
                    // falls through to the block below.
                    if (ruleId.Contains("System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadSingleMessageAsync<M>("))
                    {
                        return PerformSensorCallbackForReturnSlow(taskBase, ruleId, thisObject, paramArray, metadata);
                    }
                    else if (ruleId.Contains("System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadStreamMessageAsync<M>("))
                    {
                        return PerformSensorCallbackForReturnSlow(taskBase, ruleId, thisObject, paramArray, metadata);
                    }
                }

                {
                    using var scope = new ProtectScopeHelper();
                    // Each fall-through value is logged as an unhandled type before the
                    // after-event delegate sees it.
                    LogUnhandledTaskForTelemetry(task, ruleId);

                    var protectAfterEventDelegate = _protectCallbackDelegateProvider.ProtectAfterEventDelegate;
                    if (protectAfterEventDelegate is null)
                    {
                        return task;
                    }

                    // Here the delegate receives the task object itself, not its awaited result,
                    // and the original task is returned unchanged.
                    protectAfterEventDelegate(ruleId, task, thisObject, paramArray, metadata);
                    return task;
                }
            }
            finally
            {
                assessScope.Dispose();
            }
        }

        private Task<T> PerformSensorCallbackForReturnFast<T>(Task<T> task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            this.LogTaskStatus(task, ruleId, "wiring up Continuation");
            // The returned continuation stands in for the task, so whoever awaits it sees the
            // result only after the after-event delegate has run.
            return task.ContinueWith(t => 
                {
                    LogTaskStatus(t, ruleId, "inside Continuation");
                    // GetResult rethrows the antecedent's own exception rather than an
                    // AggregateException. A faulted task therefore yields a continuation faulted
                    // with the same exception, and the delegate is skipped.
                    var result = t.GetAwaiter().GetResult();

                    var protectAfterEventDelegate = _protectCallbackDelegateProvider.ProtectAfterEventDelegate;
                    if (protectAfterEventDelegate is null) { return result; }

                    protectAfterEventDelegate(ruleId, result, thisObject, paramArray, metadata);
                    return result;
                },
                ContinuationOptions);
        }

        private object PerformSensorCallbackForReturnSlow(Task task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            // For example, the first Task<int> builds a delegate bound to
            // PerformSensorCallbackForReturnFast<int>, and later Task<int> values reuse it.
            var taskCallback = _taskCallbackCache.GetOrAdd(task.GetType(), CreateFastTaskCallback);
            // When no delegate could be built, or it returns null, the original task is returned.
            return taskCallback?.Invoke(task, ruleId, thisObject, paramArray, metadata) ?? task;
        }

        private void LogTaskStatus<T>(Task<T> task, string ruleId, string extraInfo)
        {
            if (!_logWrappedTasks) { return; }

            using var scope = new ProtectScopeHelper();
            Logger.Trace(
                $"Task<{typeof(T).Name}> [{task.Id}] {task.Status}, {extraInfo}, " +
                $"SynchronizationContext {SynchronizationContext.Current?.GetType().Name ?? "<null>"}, " +
                $"TaskScheduler {TaskScheduler.Current.GetType().Name}, " +
                $"RuleId {ruleId}");
        }

        private FastTaskCallbackDelegate CreateFastTaskCallback(Type type)
        {
            using var scope = new ProtectScopeHelper();

            try
            {
                Logger.Trace(() => $"Building fast task callback delegate for type '{Log.Mask(type.FullName)}'.");

                var typeArgumentIndex = 0;

                // For ContinuationResultTaskFromResultTask the result type is taken from the
                // second type argument, so <string, int> picks int at index 1. A non-generic type
                // makes GetGenericTypeDefinition throw, which the catch logs and turns into null.
                if (type.GetGenericTypeDefinition() != typeof(Task<>) && type.Name.StartsWith("ContinuationResultTaskFromResultTask"))
                {
                    typeArgumentIndex = 1;
                }

                var genericArguments = type.GenericTypeArguments;

                // Rejects a generic type with fewer arguments than the chosen index needs; the
                // resulting null sends the caller back to the original task.
                if (genericArguments.Length < typeArgumentIndex + 1)
                {
                    return null;
                }

                var typeArgument = genericArguments[typeArgumentIndex];

                var methodInfo = typeof(ProtectTaskEventController).GetMethod(nameof(PerformSensorCallbackForReturnFast), BindingFlags.NonPublic | BindingFlags.Instance);

                if (methodInfo != null)
                {
                    var genericMethodInfo = methodInfo.MakeGenericMethod(typeArgument);
                    // Each call goes through MethodInfo.Invoke with a fresh argument array, and
                    // the task must be assignable to Task<T> for the chosen T.
                    return (task, ruleId, thisObject, paramArray, metadata) =>
                        genericMethodInfo.Invoke(this, new object[] { task, ruleId, thisObject, paramArray, metadata });
                }
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Failed to build fast task callback.");
            }

            return null;
        }

        private void LogTaskStatus(Task task, string ruleId, string extraInfo)
        {
            // Unlike the generic overload, this one logs without opening a ProtectScopeHelper.
            if (!_logWrappedTasks) { return; }

            Logger.Trace(
                $"Task [{task.Id}] {task.Status}, {extraInfo}, " +
                $"SynchronizationContext {SynchronizationContext.Current?.GetType().Name ?? "<null>"}, " +
                $"TaskScheduler {TaskScheduler.Current.GetType().Name}, " +
                $"RuleId {ruleId}");
        }

        private void LogUnhandledTaskForTelemetry(object task, string ruleId)
        {
            try
            {
                try
                {
                    // Throwing and catching gives the exception a stack trace, which each warning
                    // below carries. The message holds the type's hash code, not its name.
                    throw new UnhandledWrappedTaskException($"Unexpected Task type for RuleId: '{ruleId}', HashCode: {task.GetType().GetHashCode()}");
                }
                catch (UnhandledWrappedTaskException ex)
                {
                    switch (task)
                    {
                        case null:
                            Logger.Warn(ex, () => "ProtectValueTaskDelegate_Callback: Unexpected <null> Task, for '" + ruleId);
                            break;
                        case Task _:
                            var taskType = task.GetType().Namespace + "." + task.GetType().Name;
                            // Non-generic Task types log only their outer name, built from
                            // Namespace plus Name, for example "System.Threading.Tasks.Task".
                            if (!task.GetType().IsGenericType)
                            {
                                // Type names outside the Telrario, System and Microsoft namespaces
                                // may come from the application, so they are masked before
                                // logging.
                                var shouldMask = !AllowedPrefixes.Any(x => taskType.StartsWith(x, StringComparison.Ordinal));

                                Logger.Warn(ex, () => "ProtectValueTaskDelegate_Callback: Unexpected Task type, " +
                                                      $"unable to wrap {(shouldMask ? Log.Mask(taskType) : taskType)} " +
                                                      $"for '{ruleId}");
                                break;
                            }

                            var shouldMaskTask = !AllowedPrefixes.Any(x => taskType.StartsWith(x, StringComparison.Ordinal));
                            var taskTypes = task.GetType().GenericTypeArguments;
                            // The argument list is masked only when no argument's full name starts
                            // with an allowed prefix. For Task<App.Order>, the outer
                            // "System.Threading.Tasks.Task`1" stays readable while "App.Order" is
                            // masked. One matching argument leaves the whole list unmasked.
                            var shouldMaskTaskTypes = !AllowedPrefixes.Any(x => taskTypes.Any(t =>
                            {
                                var taskArgumentType = t.FullName;
                                // Types with a null FullName never count as a match.
                                return taskArgumentType is null ? false : taskArgumentType.StartsWith(x, StringComparison.Ordinal);
                            }));

                            var taskInfo = string.Join(", ", taskTypes.Select(t => t.FullName));

                            Logger.Warn(ex, () => "ProtectValueTaskDelegate_Callback: Unexpected Task<T> type, " +
                                                  $"unable to wrap {(shouldMaskTask ? Log.Mask(taskType) : taskType)}" +
                                                  $"<{(shouldMaskTaskTypes ? Log.Mask(taskInfo) : taskInfo)}" +
                                                  $"> for '{ruleId}");
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or logging the names is caught here and logged
                // instead of reaching the callback.
                Logger.Warn(ex, () => "ProtectValueTaskDelegate_Callback: Error masking Task name for '" + ruleId + "'");
            }
        }

        public void Dispose()
        {
            // Removes the handler added in the constructor, so the configuration no longer
            // references this instance.
            _configuration.ConfigChanged -= OnConfigChanged;
        }

        /// <summary>
        /// Signature of the cached per-type wrappers; the result is the continuation task, or null
        /// when the caller should keep the original.
        /// </summary>
        private delegate object FastTaskCallbackDelegate(Task task, string ruleId, object thisObject, object[] paramArray, object metadata);
    }
}
