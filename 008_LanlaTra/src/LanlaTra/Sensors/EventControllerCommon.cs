/*
 * Bridges instrumented application code to the sensor rules: Initialize installs callbacks through
 * the delegate helper, and instrumented methods then report calls by rule id, which are looked up
 * in the rule action map and executed. A pair of scope flags on the propagator scope (async-local
 * and thread-static) lets only the outermost analyzed call enter a scope, so nested sensor work is
 * not re-reported. Methods returning tasks are wrapped in continuations that report the awaited
 * result once the task finishes, using typed fast paths, a reflection-built cached path for some
 * result types, and a path for result-less tasks. Failures inside callbacks are logged and
 * swallowed, except AttackBlockedException, which is rethrown. The constructor subscribes to
 * configuration changes and Dispose removes that subscription.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Actions;
using LanlaTra.Assess;
using LanlaTra.DiagnosticTimings;
using LanlaTra.Model.Http;
using LanlaTra.Protect;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;
using NLog;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// A base container-specific class that is used to delegate data flow event propagation for sensors.
    /// i.e.
    /// IIS container can support an IIS-specific implementation of this class, and an IIS-specific Initializer that creates one at startup and populates all sensor delegates.
    /// Other containers can support their own implementation of this class, and so on.
    /// </summary>
    public class EventControllerCommon : ISensorPlugin, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("EventControllerCommon");
        /// <summary>
        /// Copied from the init state in Initialize; both sensor callbacks return without doing
        /// anything while it is still null.
        /// </summary>
        private RuleActionMap _ruleActionMap;
        private readonly SensorsInitState _sensorInitState;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IConfiguration _configuration;
        private readonly IPropagatorScope _propagatorScope;
        private readonly IAssessContext _assessContext;
        private readonly IRequestContext _requestContext;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        /// <summary>
        /// Delegate returned by the helper for the sensor event name; the task continuations call
        /// it with the awaited result. It stays null if installing delegates fails before it is
        /// assigned, and the null-conditional calls then skip reporting.
        /// </summary>
        private DataFlowDelegate _sensorCallbackDelegate;

        /// <summary>
        /// Not readonly because OnConfigChanged refreshes it while the controller is live; it gates
        /// all trace output in LogTaskStatus.
        /// </summary>
        private bool _logWrappedTasks;

        /// <summary>
        /// NotOnCanceled leaves the continuation canceled, with no sensor callback, when the source
        /// task is canceled. ExecuteSynchronously runs it on the thread that completes the source
        /// task. A faulted source still runs the continuation, whose GetResult rethrows the same
        /// exception.
        /// </summary>
        private const TaskContinuationOptions ContinuationOptions =
            TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously;

        /// <summary>
        /// Ordinal prefix of the full name of Task&lt;VoidTaskResult&gt;; the assembly-qualified
        /// argument follows the comma, so only the type part is matched.
        /// </summary>
        private const string VoidTaskResultPrefix = @"System.Threading.Tasks.Task`1[[System.Threading.Tasks.VoidTaskResult,";

        /// <summary>
        /// A cache for constructed delegates to call methods of generic type based on the Task type discovered.
        /// </summary>
        private readonly ConcurrentDictionary<Type, FastTaskCallbackDelegate> _taskCallbackCache = new ConcurrentDictionary<Type, FastTaskCallbackDelegate>();

        /// <summary>
        /// Result type names beginning with one of these are logged as they are; any other name is
        /// masked before it is written to the log.
        /// </summary>
        private IReadOnlyList<string> AllowedPrefixes { get; } = new List<string>()
        {
            "Telrario.", "System.", "Microsoft."
        };

        /// <summary>
        /// Only stores dependencies and reads the wrapped-task flag; no delegates are installed
        /// until Initialize runs. The ConfigChanged subscription made here is removed in Dispose.
        /// </summary>
        public EventControllerCommon(
            SensorsInitState sensorInitState,
            IPropagatorScope propagatorScope,
            IAssessContext assessContext,
            IRequestContext requestContext,
            IDelegateHelper delegateHelper,
            IConfiguration configuration,
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
        {
            _sensorInitState = sensorInitState;
            _assessContext = assessContext;
            _requestContext = requestContext;
            _delegateHelper = delegateHelper;
            _configuration = configuration;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _propagatorScope = propagatorScope;
            _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
            _configuration.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Must run after the init state holds its rule action map. The async-local flag is raised
        /// while delegates are installed, so instrumented code reached during setup sees the scope
        /// as already entered; the finally clears it even if setup throws.
        /// </summary>
        public void Initialize()
        {
            _ruleActionMap = _sensorInitState.RuleActionMap;

            _propagatorScope.IsInsideAsyncLocalScope = true;
            try
            {
                SetContainerDelegates();
            }
            finally
            {
                _propagatorScope.IsInsideAsyncLocalScope = false;
            }
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only this one key is re-read; other configuration changes are ignored here.
            if (e.ChangedContainsAny("agent.dotnet.debug.log_wrapped_tasks"))
            {
                _logWrappedTasks = _configuration.GetBoolValue("agent.dotnet.debug.log_wrapped_tasks");
            }
        }

        #region Delegate Callbacks

        /// <summary>
        /// Reads the per-request decision and reports it to the profiler provider before returning
        /// it unchanged.
        /// </summary>
        private bool GetShouldRequestBeAnalyzed_Callback()
        {
            var shouldBeAnalyzed = _requestContext.ShouldRequestBeAnalyzed;

            _telrarioMiniProfilerSensorProvider.GetShouldRequestBeAnalyzedCallback(shouldBeAnalyzed);

            return shouldBeAnalyzed;
        }

        /// <summary>
        /// Returns true only when no thread-static scope is active, the request is analyzed, and
        /// the async-local flag is not yet set; only that outermost caller sets the flag. A nested
        /// call returns false and leaves the flag alone. Only a caller that received true should
        /// pair it with LeaveAsyncLocalScope_Callback.
        /// </summary>
        private bool TryEnterAsyncLocalScope_Callback()
        {
            if (_propagatorScope.IsInThreadStaticScope)
            {
                _telrarioMiniProfilerSensorProvider.TryEnterScopeCallback(inThreadStaticScope: false);
                return false;
            }

            if (_requestContext.ShouldRequestBeAnalyzed && !_propagatorScope.IsInsideAsyncLocalScope)
            {
                _propagatorScope.IsInsideAsyncLocalScope = true;
                _telrarioMiniProfilerSensorProvider.TryEnterScopeCallback(inThreadStaticScope: true);
                return true;
            }

            _telrarioMiniProfilerSensorProvider.TryEnterScopeCallback(inThreadStaticScope: false);
            return false;

        }

        /// <summary>
        /// Clears the flag unconditionally, so calling it without a successful enter would end a
        /// scope that another caller entered.
        /// </summary>
        private void LeaveAsyncLocalScope_Callback()
        {
            _telrarioMiniProfilerSensorProvider.LeaveScopeCallback();
            _propagatorScope.IsInsideAsyncLocalScope = false;
        }

        /// <summary>
        /// Refused whenever either flag is already set, so a thread-static scope never nests inside
        /// an async-local one or inside itself. On success it sets the thread-static flag instead
        /// of the async-local one.
        /// </summary>
        private bool TryEnterThreadStaticScope_Callback()
        {
            if (_propagatorScope.IsInThreadStaticScope)
            {
                _telrarioMiniProfilerSensorProvider.TryEnterScopeCallback(inThreadStaticScope: false);
                return false;
            }

            if (_requestContext.ShouldRequestBeAnalyzed && !_propagatorScope.IsInsideAsyncLocalScope)
            {
                _propagatorScope.IsInThreadStaticScope = true;
                _telrarioMiniProfilerSensorProvider.TryEnterScopeCallback(inThreadStaticScope: true);
                return true;
            }

            _telrarioMiniProfilerSensorProvider.TryEnterScopeCallback(inThreadStaticScope: false);
            return false;
        }

        /// <summary>
        /// Mirrors LeaveAsyncLocalScope_Callback for the thread-static flag and clears it
        /// unconditionally.
        /// </summary>
        private void LeaveThreadStaticScope_Callback()
        {
            _telrarioMiniProfilerSensorProvider.LeaveScopeCallback();
            _propagatorScope.IsInThreadStaticScope = false;
        }

        /// <summary>
        /// Each call binds one callback under the named delegate target. A failure stops the
        /// sequence, so targets set before it stay bound and later ones stay unset. Only the
        /// data-flow delegate's return value is kept, because the task continuations need to call
        /// it directly.
        /// </summary>
        private void SetContainerDelegates()
        {
            try
            {
                _delegateHelper.CreateAndPopulateGetBoolDelegate(
                    nameof(IAssessContext.GetShouldRequestBeAnalyzedDelegate),
                    GetShouldRequestBeAnalyzed_Callback
                );
                _delegateHelper.CreateAndPopulateGetBoolDelegate(
                    nameof(IPropagatorScope.TryEnterScopeDelegate),
                    TryEnterAsyncLocalScope_Callback
                );
                _delegateHelper.CreateAndPopulateVoidDelegate(
                    nameof(IPropagatorScope.LeaveScopeDelegate),
                    LeaveAsyncLocalScope_Callback
                );
                _delegateHelper.CreateAndPopulateGetBoolDelegate(
                    nameof(IPropagatorScope.TryEnterThreadStaticScopeDelegate),
                    TryEnterThreadStaticScope_Callback
                );
                _delegateHelper.CreateAndPopulateVoidDelegate(
                    nameof(IPropagatorScope.LeaveThreadStaticScopeDelegate),
                    LeaveThreadStaticScope_Callback
                );
                _sensorCallbackDelegate = _delegateHelper.CreateAndPopulateDataFlowDelegate(
                    nameof(IAssessContext.SensorEventDelegate),
                    SensorDelegate_Callback,
                    true
                );
                _delegateHelper.CreateAndPopulateRefStructSliceDataFlowDelegate(
                    nameof(IAssessContext.RefStructSliceSensorEventDelegate),
                    RefStructSliceSensorDelegate_Callback,
                    true
                );
                _delegateHelper.CreateAndPopulateWrappedDataFlowDelegate(
                    nameof(IAssessContext.GetWrappedTaskDelegate),
                    GetWrappedTaskDelegate_Callback,
                    true
                );
            }
            catch (InvalidCastException e)
            {
                //shouldn't happen, but we don't want to bring the container down because of this error if it does
                Logger.Error(
                    e,
                    "Could not set EventControllerCommon delegate fields.  Application will not be analyzed."
                );
            }
            catch (DelegateHelperException e)
            {
                //shouldn't happen, but we don't want to bring the container down because of this error if it does
                Logger.Error(
                    e,
                    "Could not set EventControllerCommon delegate fields.  Application will not be analyzed."
                );
            }
        }

        /// <summary>
        /// Entry point for ordinary sensor events. The context is built before the try so the catch
        /// can log the values the action saw, because Execute takes it by ref and may change it.
        /// Unscoped rules execute directly. Scoped rules record whether an async-local scope was
        /// already active, then run inside a ScopeHelper.
        /// </summary>
        private void SensorDelegate_Callback(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata)
        {
            // Nothing can be tracked before the trace map exists or before Initialize has copied
            // the rule map.
            if (_assessContext.TraceMap == null || _ruleActionMap == null)
            {
                return;
            }

            var context = new DataFlowContext(ruleId, returnObject, thisObject, paramArray, metadata);
            try
            {
                var ruleAction = _ruleActionMap.GetRuleActionForId(ruleId);
                // Unknown rule ids are ignored silently.
                if (ruleAction == null)
                {
                    return;
                }

                using (var _ = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(ruleAction))
                {
                    if (!ruleAction.Rule.IsScoped)
                    {
                        ruleAction.Action.Execute(ref context);
                        return;
                    }

                    context.WasScopedOnCallback = _propagatorScope.IsInsideAsyncLocalScope;
                    using (var scopeHelper = new ScopeHelper(_propagatorScope))
                    {
                        ruleAction.Action.Execute(ref context);
                    }
                }
            }
            catch (AttackBlockedException e)
            {
                // Blocking decisions must reach the application, so this type is rethrown instead
                // of logged.
                throw;
            }
            catch (Exception e)
            {
                // Every other failure is logged and swallowed, so the instrumented method
                // continues as if no sensor were attached.
                LogError(context.RuleId, context.ReturnObject, context.ParamArray, context.ThisObject, e);
            }
        }

        /// <summary>
        /// Variant for slice operations on ref structs, where return and this arrive as long pins
        /// instead of objects. It runs only when the trace map already tracks the this pin, and it
        /// applies no scope handling.
        /// </summary>
        private void RefStructSliceSensorDelegate_Callback(string ruleId, long returnIntPin, long thisIntPin, int startIndex, int length)
        {
            if (_assessContext.TraceMap == null || _ruleActionMap == null ||
                _assessContext.TraceMap.IsTracked(thisIntPin) == false)
            {
                return;
            }

            try
            {
                var ruleAction = _ruleActionMap.GetRuleActionForId(ruleId);
                if (ruleAction == null)
                {
                    return;
                }

                using (var _ = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(ruleAction))
                {
                    var sigInfo = ruleAction?.Rule?.SigInfo?.ParameterTypes;

                    if (sigInfo == null)
                    {
                        return;
                    }

                    object[] parameters;
                    // The parameter array follows the rule's signature length: with startIndex 3
                    // and length 5, a one-parameter signature gives {3} and a two-parameter one
                    // gives {3, 5}.
                    if (sigInfo.Length == 1)
                    {
                        parameters = new object[] { startIndex };
                    }
                    else if (sigInfo.Length == 2)
                    {
                        parameters = new object[] { startIndex, length };
                    }
                    else
                    {
                        // Any other parameter count throws; the general catch below logs it with
                        // the rule's signature text.
                        throw new Exception("Rule.SigInfo Mismatch for RefStructSliceSensorDelegate_Callback - Rule: '" + ruleId + "' SigInfo: '" + ruleAction?.Rule?.SigInfo?.GetSignature(false) + "'");
                    }

                    var context = new DataFlowContext(ruleId, returnIntPin, thisIntPin, parameters, null);
                    ruleAction.Action.Execute(ref context);
                }
            }
            catch (AttackBlockedException e)
            {
                throw;
            }
            catch (Exception e)
            {
                // The context from the try block is out of scope here, so a new one is built with
                // both slice values for the log.
                var context = new DataFlowContext(ruleId, returnIntPin, thisIntPin, new object[] { startIndex, length }, null);
                LogError(context.RuleId, context.ReturnObject, context.ParamArray, context.ThisObject, e);
            }
        }

        /// <summary>
        /// Receives a task returned by an instrumented method and returns a task that reports its
        /// result once it completes. The ScopeHelper marks the propagator scope for the whole call.
        /// The order of cases matters: the exact generic types take the fast path before the
        /// general Task case is examined.
        /// </summary>
        public object GetWrappedTaskDelegate_Callback(string ruleId, object task, object thisObject, object[] paramArray, object metadata)
        {
            using var markScope = new ScopeHelper(_propagatorScope);

            if (task == null)
            {
                // A null task is only logged and returned as null; no sensor callback runs.
                Logger.Warn(() => $"{nameof(GetWrappedTaskDelegate_Callback)}: Invalid parameters, task: {task ?? "<null>"}");
                return null;
            }

            switch (task)
            {
                case Task<string> stringTask:
                    return PerformSensorCallbackForReturnFast(stringTask, ruleId, thisObject, paramArray, metadata);

                case Task<byte[]> byteArrayTask:
                    return PerformSensorCallbackForReturnFast(byteArrayTask, ruleId, thisObject, paramArray, metadata);

                case Task<Stream> streamTask:
                    return PerformSensorCallbackForReturnFast(streamTask, ruleId, thisObject, paramArray, metadata);

                // Matches only Task<object> itself, because Task<T> is a class and not covariant;
                // a Task<string> never lands here.
                case Task<object> objTask:
                    return PerformSensorCallbackForReturnFast(objTask, ruleId, thisObject, paramArray, metadata);

                case Task<int> intTask:
                    return PerformSensorCallbackForReturnFast(intTask, ruleId, thisObject, paramArray, metadata);

                case Task<System.Collections.Specialized.NameValueCollection> nameValueCollectionTask:
                    return PerformSensorCallbackForReturnFast(nameValueCollectionTask, ruleId, thisObject, paramArray, metadata);

                case Task sourceTask:
                    // These result types are known only at runtime, so they use the
                    // reflection-built path, which is cached per task type.
                    if (IsDbDataReaderTask(sourceTask))
                    {
                        return PerformSensorCallbackForReturnSlow(sourceTask, ruleId, thisObject, paramArray, metadata);
                    }

                    if (IsInputFormatterResult(sourceTask))
                    {
                        return PerformSensorCallbackForReturnSlow(sourceTask, ruleId, thisObject, paramArray, metadata);
                    }

                    if (IsExecutionResult(sourceTask))
                    {
                        return PerformSensorCallbackForReturnSlow(sourceTask, ruleId, thisObject, paramArray, metadata);
                    }

                    // Tasks with no result are wrapped so the callback fires after completion,
                    // receiving the task itself as its return value.
                    if (IsSuitableVoidTask(sourceTask))
                    {
                        return PerformSensorCallbackForVoid(ruleId, sourceTask, thisObject, paramArray, metadata);
                    }

                    // Unrecognized task types are reported for telemetry and then fall through to
                    // the immediate callback below.
                    LogUnhandledTaskForTelemetry(task, ruleId);
                    break;

                default:
                    LogUnhandledTaskForTelemetry(task, ruleId);
                    break;
            }

            // Fallback for unwrapped tasks: the sensor sees the task object itself, possibly
            // before it completes, and the original task is returned unchanged.
            _sensorCallbackDelegate?.Invoke(ruleId, task, thisObject, paramArray, metadata);
            return task;
        }

        /// <summary>
        /// Returns a continuation that yields the same result after passing it to the sensor
        /// delegate. If the source faults, GetResult rethrows inside the continuation, so the
        /// exception propagates and the callback does not run.
        /// </summary>
        private Task<T> PerformSensorCallbackForReturnFast<T>(Task<T> task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            // GetAwaiter keeps the await 'SynchronizationContext' in everything that matters (ExecutionContext, I believe)
            // SynchronizationContext may also be restored, but that's not actually important for what we're doing.

            LogTaskStatus(task, ruleId, "wiring up Continuation");

            return task.ContinueWith(
                t =>            // Don't capture `this`, unless you have to.
                {
                    LogTaskStatus(t, ruleId, "inside Continuation");

                    var result = t.GetAwaiter().GetResult();

                    _sensorCallbackDelegate?.Invoke(ruleId, result, thisObject, paramArray, metadata);
                    return result;
                }, ContinuationOptions);
        }

        /// <summary>
        /// Builds or reuses a closed PerformSensorCallbackForReturnFast for this runtime type. If
        /// the build failed (null delegate) or the invocation returns null, the original task is
        /// returned and no callback is attached.
        /// </summary>
        private object PerformSensorCallbackForReturnSlow(Task task, string ruleId, object thisObject, object[] paramArray, object metadata)
        {
            // Generate delegate and invoke it for the given task type, and hook up sensor callback.
            var rehydrated = _taskCallbackCache.GetOrAdd(task.GetType(), CreateFastTaskCallback)?.Invoke(task, ruleId, thisObject, paramArray, metadata);
            return rehydrated ?? task;
        }

        /// <summary>
        /// Returns a continuation whose completion follows the source task. GetResult rethrows a
        /// fault, so the callback only runs when the source task succeeds.
        /// </summary>
        private Task PerformSensorCallbackForVoid(string ruleId, Task task, object thisObject, object[] paramArray, object metadata)
        {
            // GetAwaiter keeps the await 'SynchronizationContext' in everything that matters (ExecutionContext, I believe)
            // SynchronizationContext may also be restored, but that's not actually important for what we're doing.

            LogTaskStatus(task, ruleId, "wiring up Continuation");
            return task.ContinueWith(
                t =>            // Don't capture `this`, unless you have to.
                {
                    LogTaskStatus(t, ruleId, "inside Continuation");
                    t.GetAwaiter().GetResult();

                    // this is the point at which we want to invoke the call back if we would do it for the normal execution flow
                    _sensorCallbackDelegate?.Invoke(ruleId, task, thisObject, paramArray, metadata);
                }, ContinuationOptions);
        }

        /// <summary>
        /// Make sure we aren't propagating around a weird 'void type'
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public static bool IsSuitableVoidTask(Task task)
        {
            // A type whose base is object is the non-generic Task itself, such as a completed
            // Task; this returns true. Task<int> has base Task, whose full name lacks the prefix,
            // so it returns false. The two name checks accept Task<VoidTaskResult> and types
            // derived directly from it.
            if (task.GetType().BaseType == typeof(object))
            {
                return true;
            }

            if ((task.GetType().FullName ?? "").StartsWith(VoidTaskResultPrefix, StringComparison.Ordinal))
            {
                return true;
            }

            return (task.GetType().BaseType?.FullName ?? "").StartsWith(VoidTaskResultPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks only the first generic argument, so a DbDataReader subclass result matches, and
        /// non-generic tasks return false.
        /// </summary>
        public static bool IsDbDataReaderTask(Task task)
        {
            var genericArgs = task.GetType().GenericTypeArguments;
            if (genericArgs.Length < 1)
            {
                return false;
            }

            return typeof(DbDataReader).IsAssignableFrom(genericArgs[0]);
        }

        /// <summary>
        /// Compares the argument and each of its base types by full name, so the match needs no
        /// reference to the formatter assembly and also covers subclasses.
        /// </summary>
        public static bool IsInputFormatterResult(Task task)
        {
            var genericArgs = task.GetType().GenericTypeArguments;
            if (genericArgs.Length < 1)
            {
                return false;
            }
            return GetInheritanceHierarchy(genericArgs[0]).FirstOrDefault(i => i.FullName == "Microsoft.AspNetCore.Mvc.Formatters.InputFormatterResult") != null;
        }

        /// <summary>
        /// Requires exactly one generic argument whose full name matches; subclasses of the result
        /// type do not match here.
        /// </summary>
        public static bool IsExecutionResult(Task task)
        {
            if (task.GetType().IsGenericType && task.GetType().GenericTypeArguments.Length == 1)
            {
                return task.GetType().GenericTypeArguments[0]?.FullName == "GraphQL.ExecutionResult";
            }
            return false;
        }

        #endregion Delegate callbacks

        #region Private Functions

        /// <summary>
        /// Generic overload so the trace line can name the result type; does nothing unless the
        /// debug flag is on.
        /// </summary>
        private void LogTaskStatus<T>(Task<T> task, string ruleId, string extraInfo)
        {
            if (!_logWrappedTasks)
                return;
            Logger.Trace($"Task<{typeof(T).Name}> [{task.Id}] {task.Status}, {extraInfo}, " +
            $"SynchronizationContext {SynchronizationContext.Current?.GetType().Name ?? "<null>"}, " +
            $"TaskScheduler {TaskScheduler.Current.GetType().Name}, " +
            $"RuleId {ruleId}");
        }

        /// <summary>
        /// Overload for non-generic tasks, with the same guard and output as the generic one.
        /// </summary>
        private void LogTaskStatus(Task task, string ruleId, string extraInfo)
        {
            if (!_logWrappedTasks)
                return;
            Logger.Trace($"Task [{task.Id}] {task.Status}, {extraInfo}, " +
            $"SynchronizationContext {SynchronizationContext.Current?.GetType().Name ?? "<null>"}, " +
            $"TaskScheduler {TaskScheduler.Current.GetType().Name}, " +
            $"RuleId {ruleId}");
        }

        /// <summary>
        /// Throws and catches its own exception so the warning carries a stack trace showing where
        /// the unhandled type came from. The exception message holds only the type's hash code; the
        /// readable name is built separately and masked when needed.
        /// </summary>
        private void LogUnhandledTaskForTelemetry(object task, string ruleId)
        {
            try
            {
                try
                {
                    throw new UnhandledWrappedTaskException($"Unexpected Task type {task.GetType().GetHashCode()} for: {ruleId}");
                }
                catch (UnhandledWrappedTaskException e)
                {
                    string taskName = "<unknown>";
                    var isAllWhiteList = false;
                    if (task != null)
                    {
                        // Non-task objects keep the "<unknown>" name.
                        if (task is Task knownTask)
                        {
                            //isGenericType  is true for Task<string> and possibly other generic task possibilities
                            if (task.GetType().IsGenericType && task.GetType().GenericTypeArguments.Length == 1)
                            {
                                var rawTaskName = task.GetType().GenericTypeArguments[0]?.FullName;
                                if (rawTaskName == null)
                                {
                                    taskName = "Task<null>";
                                }
                                else
                                {
                                    taskName = "Task<" + rawTaskName + ">";

                                    //simplify the process of adding allowable namespace prefixes here
                                    isAllWhiteList = !AllowedPrefixes.Any(x => rawTaskName.StartsWith(x, StringComparison.Ordinal));
                                }
                            }
                            else
                            {
                                // Generic tasks with several type arguments, and non-generic
                                // tasks, are reported just as "Task".
                                taskName = nameof(Task);
                            }
                        }
                    }
                    else
                    {
                        taskName = "<null>";
                    }

                    if (isAllWhiteList)
                    {
                        Logger.Warn(e, () => $"{nameof(GetWrappedTaskDelegate_Callback)}: Unexpected Task type, unable to wrap: {Log.Mask(taskName)} for: {ruleId})");
                        return;
                    }

                    Logger.Warn(e, () => $"{nameof(GetWrappedTaskDelegate_Callback)}: Unexpected Task type, unable to wrap: {taskName} for: {ruleId})");
                }
            }
            catch (Exception e)
            {
                // The outer catch keeps any failure while building or masking the name from
                // escaping into the sensor callback.
                Logger.Warn(e,() => $"{nameof(GetWrappedTaskDelegate_Callback)}: Error masking Task name for: {ruleId}");
            }
        }

        /// <summary>
        /// Writes a masked warning with the request URI, return value, this object, parameters and
        /// current stack. Each value is converted and truncated through GetStringValueOfObject.
        /// </summary>
        private void LogError(string ruleId, object returnObject, object[] paramArray, object thisObject, Exception e)
        {
            //scope-mark any internal http requests made while trying to log
            using var scope = new ScopeHelper(_propagatorScope);
            string uri;
            string returnValue;
            string thisValue;
            string paramsValue;
            var requestData = _requestContext.Current;
            try
            {
                uri = requestData == null ? string.Empty : requestData.Uri;
                returnValue = GetStringValueOfObject(returnObject);
                paramsValue = paramArray == null ? string.Empty : string.Join(",", GetStringValueOfObject(paramArray));
                thisValue = GetStringValueOfObject(thisObject);

                //Don't unpack the parameter array - we don't know the type each element, so it could throw attempting to access
                Logger.Warn(e,
                    "Unhandled Sensor Callback Exception. (RuleID: '" + ruleId + "'," +
                    $" Request: '{Log.Mask(uri, null)}'," +
                    $" MethodCall Return: '{Log.Mask(returnValue, null)}'," +
                    $" MethodCall This: '{Log.Mask(thisValue, null)}'," +
                    $" MethodCall Params: '{Log.Mask(paramsValue, null)}'," +
                    $" FullStack: {Log.Mask(Environment.StackTrace)})");
            }
            catch (Exception loggingException)
            {
                // If formatting itself throws, the logging failure and the original exception are
                // logged together as one AggregateException with only the rule id and masked URI.
                var combinedException = new AggregateException(loggingException, e);
                var requestUri = requestData == null ? string.Empty : requestData.Uri;
                Logger.Error(combinedException, $"Error logging exception. (RuleID: '{ruleId}', URI: '{Log.Mask(requestUri, null)}')");
            }
        }

        /// <summary>
        /// Truncate long strings to either indicate the object or a partial of its ToString() value. Makes sure that a long string
        /// doesn't overwhelm processing or take up space in the log file.
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        private static string GetStringValueOfObject(object o)
        {
            // Null becomes "'null'". Longer than 1000 characters keeps the first 985 plus the
            // 15-character marker, giving exactly 1000; a 1000-character string is kept whole.
            var tempString = o == null ? "'null'" : GetStringValueOfNonNullObject(o);
            return tempString.Length > 1000 ? tempString.Substring(0, 985) + "...TRUNCATED..." : tempString;
        }

        /// <summary>
        /// Special handling for string-y things.
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        private static string GetStringValueOfNonNullObject(object o)
        {
            //check first for array of strings, array of chars, array of Object
            if (o is string[] arrayOfString)
            {
                // Checked before object[] because array covariance would also match a string[]
                // there.
                return "str[]{" + string.Join(",", arrayOfString) + "}";
            }

            if (o is char[] arrayOfChar)
            {
                return "char[]{" + new string(arrayOfChar, 0, arrayOfChar.Length) + "}";
            }

            if (o is object[] arrayOfObjects)
            {
                // Each element goes back through GetStringValueOfObject, so nested arrays are
                // expanded and every element is truncated on its own before joining.
                var strings = new List<string>();
                for (var i = 0; i < arrayOfObjects.Length;)
                {
                    strings.Add(GetStringValueOfObject(arrayOfObjects[i]));
                    i++;
                }

                return "obj[]{" + string.Join(",", strings.ToArray()) + "}";
            }

            //all other objects that aren't special cased
            return o.ToString();
        }

        #endregion Private Functions

        #region Reflection

        /// <summary>
        /// Builds a delegate to execute a generic task callback without using dynamic (somewhere in ExecutionState it throws an exception)
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private FastTaskCallbackDelegate CreateFastTaskCallback(Type type)
        {
            Logger.Trace(() => $"Building fast task callback delegate for type '{Log.Mask(type.FullName)}'.");
            try
            {
                var genericArgumentIndex = 0;

                if (type.GetGenericTypeDefinition() != typeof(Task<>))
                {
                    //the result type of a continuation task follows the antecedent's result type
                    if (type.Name.StartsWith("ContinuationResultTaskFromResultTask"))
                    {
                        // This continuation type carries the antecedent's result type first and
                        // its own result second, so index 1 selects the type the task actually
                        // yields.
                        genericArgumentIndex = 1;
                    }
                }

                var genericArgs = type.GenericTypeArguments;

                // Types with too few generic arguments cannot be wrapped and get a null delegate.
                if (genericArgs.Length < genericArgumentIndex + 1)
                    return null;

                var taskType = genericArgs[genericArgumentIndex];
                var mi = typeof(EventControllerCommon).GetMethod(nameof(PerformSensorCallbackForReturnFast), BindingFlags.Instance | BindingFlags.NonPublic);

                if (mi == null)
                    return null;

                // The closed method and this instance are captured once, so every later call for
                // this task type skips the lookup and MakeGenericMethod.
                var delControl = new {
                    methodInfo = mi.MakeGenericMethod(taskType),
                    @this = this
                };

                return (task, ruleId, thisObject, paramArray, metadata) =>
                    delControl.methodInfo.Invoke(delControl.@this, new object[] { task, ruleId, thisObject, paramArray, metadata });
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to build fast task callback.");
            }

            return null;
        }

        #endregion Reflection

        /// <summary>
        /// Shape of the cached callbacks; it returns object because the wrapped Task&lt;T&gt; is
        /// only known at runtime.
        /// </summary>
        private delegate object FastTaskCallbackDelegate(Task task, string ruleId, object thisObject, object[] paramArray, object metadata);

        /// <summary>
        /// Gets the whole object hierarchy until the object with the matching type. 
        /// e.g. foo extends bar extends string yields foo, bar, string
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            while (type != null)
            {
                yield return type;
                type = type.BaseType;
            } 
        }

        /// <summary>
        /// Only removes the configuration subscription; delegates installed in Initialize remain
        /// bound.
        /// </summary>
        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
