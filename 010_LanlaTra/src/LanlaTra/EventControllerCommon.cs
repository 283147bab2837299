/*
 * Connects the host's sensor hooks to managed callbacks and runs the rule action that matches each
 * sensor event. Initialize copies the rule action map from the init state, then registers the
 * callbacks with the delegate helper while the async-local scope flag is raised. The scope
 * callbacks read and flip two flags on the shared propagator scope. The three sensor callbacks
 * consult those flags, the per-thread data and the rule map before executing an action. Exceptions
 * from actions are logged with a masked, truncated dump of the call's values, except
 * AttackBlockedException, which is rethrown to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using NLog;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Rules;
using DalteNo.Utilities;

namespace LanlaTra
{
    /// <summary>
    /// Registers the sensor callback delegates and dispatches sensor events
    /// to the actions of their rules.
    /// </summary>
    public class EventControllerCommon : ISensorPlugin, ICallbackDelegateProvider
    {
        /// <summary>
        /// Null until Initialize runs; every sensor callback checks for null and returns without
        /// work, so events that arrive before initialization are dropped.
        /// </summary>
        RuleActionMap _ruleActionMap;

        private readonly SensorsInitState _sensorInitState;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IPropagatorScope _propagatorScope;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly IRuntimeUtil _runtimeUtil;

        /// <summary>
        /// Creates an instance of the EventControllerCommon class
        /// </summary>
        public EventControllerCommon(SensorsInitState sensorInitState, IPropagatorScope propagatorScope, 
            IAssessScopeHelper assessScopeHelper, IThreadDataContainer threadDataContainer, 
            IDelegateHelper delegateHelper, ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider, IRuntimeUtil runtimeUtil)
        {
            _sensorInitState = sensorInitState;
            _propagatorScope = propagatorScope;
            _assessScopeHelper = assessScopeHelper;
            _threadDataContainer = threadDataContainer;
            _delegateHelper = delegateHelper;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _runtimeUtil = runtimeUtil;
        }

        /// <summary>
        /// Takes our initialization input state (the available rules) and sets our delegates
        /// that point to the trace methods.
        /// </summary>
        public void Initialize()
        {
            // Assigned before the callbacks are registered, so any callback invoked after
            // registration finds the map already set.
            this._ruleActionMap = this._sensorInitState.RuleActionMap;

            // While this flag is raised, both TryEnter callbacks return false. The finally clears
            // it even when registration throws an exception type that SetContainerDelegates does
            // not catch.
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

        /// <summary>
        /// Passes the per-thread analysis flag to the profiler provider and returns it unchanged.
        /// </summary>
        bool GetShouldRequestBeAnalyzed_Callback()
        {
            var shouldRequestBeAnalyzed = _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed;
            _telrarioMiniProfilerSensorProvider.GetShouldRequestBeAnalyzedCallback(shouldRequestBeAnalyzed);
            return shouldRequestBeAnalyzed;
        }
        
        /// <summary>
        /// Enters the async-local scope only when neither scope flag is set and the current thread
        /// is marked for analysis. It returns true only when it set the flag itself, so a true
        /// result is meant to be paired with LeaveAsyncLocalScope_Callback. Because each TryEnter
        /// refuses while either flag is set, the two scopes never overlap through these methods.
        /// </summary>
        bool TryEnterAsyncLocalScope_Callback()
        {
            if (!_propagatorScope.IsInThreadStaticScope && _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed && !_propagatorScope.IsInsideAsyncLocalScope)
            {
                _telrarioMiniProfilerSensorProvider.TryEnterAsyncLocalScopeCallback(true);
                _propagatorScope.IsInsideAsyncLocalScope = true;
                return true;
            }

            _telrarioMiniProfilerSensorProvider.TryEnterAsyncLocalScopeCallback(false);
            return false;
        }
        
        /// <summary>
        /// Clears the flag without checking who set it, so it should only follow a
        /// TryEnterAsyncLocalScope_Callback that returned true.
        /// </summary>
        void LeaveAsyncLocalScope_Callback()
        {
            _telrarioMiniProfilerSensorProvider.LeaveAsyncLocalScopeCallback();
            _propagatorScope.IsInsideAsyncLocalScope = false;
        }

        /// <summary>
        /// Same guard as the async-local version, but it sets IsInThreadStaticScope instead.
        /// </summary>
        bool TryEnterThreadStaticScope_Callback()
        {
            if (!_propagatorScope.IsInThreadStaticScope && _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed && !_propagatorScope.IsInsideAsyncLocalScope)
            {
                _telrarioMiniProfilerSensorProvider.TryEnterThreadStaticScopeCallback(true);
                _propagatorScope.IsInThreadStaticScope = true;
                return true;
            }

            _telrarioMiniProfilerSensorProvider.TryEnterThreadStaticScopeCallback(false);
            return false;
        }
        
        void LeaveThreadStaticScope_Callback()
        {
            _telrarioMiniProfilerSensorProvider.LeaveThreadStaticScopeCallback();
            _propagatorScope.IsInThreadStaticScope = false;
        }

        /// <summary>
        /// Each hook is registered under a fixed name for the delegate helper. On an
        /// InvalidCastException or DelegateHelperException, the remaining registrations are skipped
        /// and only an error is logged, so the application keeps running without analysis instead
        /// of failing.
        /// </summary>
        private void SetContainerDelegates()
        {
            try
            {
                this._delegateHelper.CreateAndPopulateGetBoolDelegate("GetShouldRequestBeAnalyzedDelegate", GetShouldRequestBeAnalyzed_Callback);
                this._delegateHelper.CreateAndPopulateGetBoolDelegate("TryEnterScopeDelegate", TryEnterAsyncLocalScope_Callback);
                this._delegateHelper.CreateAndPopulateVoidDelegate("LeaveScopeDelegate", LeaveAsyncLocalScope_Callback);
                this._delegateHelper.CreateAndPopulateGetBoolDelegate("TryEnterThreadStaticScopeDelegate", TryEnterThreadStaticScope_Callback);
                this._delegateHelper.CreateAndPopulateVoidDelegate("LeaveThreadStaticScopeDelegate", LeaveThreadStaticScope_Callback);

                // Only this delegate is kept, exposed through SensorCallbackDelegate; if an
                // earlier registration throws, the property stays null.
                var dataflowDelegate = this._delegateHelper.CreateAndPopulateDataflowDelegate("SensorEventDelegate", this.SensorDelegate_Callback, true);
                this.SensorCallbackDelegate = dataflowDelegate;
                this._delegateHelper.CreateAndPopulateDataflowWithReturnDelegate("SensorEventWithReturnDelegate", this.SensorWithReturnDelegate_Callback, true);

                // The ref-struct slice hook is registered only when the runtime utility reports
                // NetCore.
                if (_runtimeUtil.NetCore)
                {
                    this._delegateHelper.CreateAndPopulateRefStructSliceDataflowDelegate("RefStructSliceSensorEventDelegate", this.RefStructSliceSensorDelegate_Callback, true);
                }
            }
            catch (InvalidCastException ice)
            {
                Logger.Error(ice, "Could not set EventControllerCommon delegate fields.  Application will not be analyzed.");
            }
            catch (DelegateHelperException ex)
            {
                Logger.Error(ex, "Could not set EventControllerCommon delegate fields.  Application will not be analyzed.");
            }
        }

        public DataflowDelegate SensorCallbackDelegate { get; private set; }

        private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("EventControllerCommon");

        /// <summary>
        /// Looks up the rule for ruleId and skips unknown ids. It also skips assessment rules,
        /// other than CallbackMethodRule, when the thread has no trace map. Rules not marked
        /// IsScoped first record whether the async-local scope was already active, then run inside
        /// a scope started by the assess scope helper. Scoped rules run directly. The profiler
        /// timer wraps both paths.
        /// </summary>
        private void SensorDelegate_Callback(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata)
        {
            if (this._ruleActionMap == null) return;

            var context = new DataflowContext(ruleId, returnObject, thisObject, paramArray, metadata);

            Rule rule = null;
            try
            {
                var ruleActionPair = _ruleActionMap.GetRuleActionForId(ruleId);
                if (ruleActionPair == null)
                {
                    return;
                }
                rule = ruleActionPair.Rule;
                if (rule.RuleType == RuleType.Assessment)
                {
                    // dont require trace context for these types of rules
                    bool callbackRule = rule is CallbackMethodRule;

                    if (!(callbackRule) && _threadDataContainer.ThreadData.AssessContext?.TraceMap == null)
                    {
                        return;
                    }
                }

                // There are no braces here: the using covers the whole if/else below it.
                using (var _ = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(ruleActionPair))
                    if (!rule.IsScoped)
                    {
                        context.WasScopedOnCallback = _propagatorScope.IsInsideAsyncLocalScope;
                        using (var scopeHelper = _assessScopeHelper.StartScope(shouldScope: true))
                        {
                            ruleActionPair.Action.Execute(ref context);
                        }
                    }
                    else
                    {
                        ruleActionPair.Action.Execute(ref context);
                    }
            }
            catch (AttackBlockedException)
            {
                // do not bury this. it is expected behavior
                throw;
            }
            catch (Exception e)
            {
                // The context is built before the try, so its values are still available here when
                // lookup or execution fails. The rule is still null if the failure came before it
                // was assigned.
                LogError(context.RuleId, context.ReturnObject, context.ParamArray, context.ThisObject, rule, e);
            }
        }

        /// <summary>
        /// Follows the same flow as SensorDelegate_Callback, but only for DataflowRule instances
        /// with a non-null Target. After the action runs, it returns whatever context.Metadata
        /// holds; Execute receives the context by ref and can change it. Every early exit, and any
        /// exception that is logged, yields null.
        /// </summary>
        private object SensorWithReturnDelegate_Callback(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata)
        {
            if (this._ruleActionMap == null) return null;

            DataflowContext context = new DataflowContext(ruleId, returnObject, thisObject, paramArray, metadata);

            Rule rule = null;
            try
            {
                var ruleActionPair = _ruleActionMap.GetRuleActionForId(ruleId);
                if (ruleActionPair == null)
                    return null;

                rule = ruleActionPair.Rule;

                // The pattern variable dataflowRule is reused below to read IsScoped.
                if (!(rule is DataflowRule dataflowRule) || dataflowRule.Target == null)
                    return null;

                if (rule.RuleType == RuleType.Assessment)
                {
                    // dont require trace context for these types of rules
                    bool callbackRule = rule is CallbackMethodRule;

                    if (!(callbackRule) && _threadDataContainer.ThreadData.AssessContext?.TraceMap == null)
                    {
                        return null;
                    }
                }

                using (var _ = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(ruleActionPair))
                {
                    if (!dataflowRule.IsScoped)
                    {
                        context.WasScopedOnCallback = _propagatorScope.IsInsideAsyncLocalScope;
                        using (var scopeHelper = _assessScopeHelper.StartScope(shouldScope: true))
                        {
                            ruleActionPair.Action.Execute(ref context);
                        }
                    }
                    else
                    {
                        ruleActionPair.Action.Execute(ref context);
                    }

                    return context.Metadata;
                }
            }
            catch (AttackBlockedException)
            {
                // do not bury this. it is expected behavior
                throw;
            }
            catch (Exception e)
            {
                LogError(context.RuleId, context.ReturnObject, context.ParamArray, context.ThisObject, rule, e);
            }

            return null;
        }

        /// <summary>
        /// Receives the return and this values as long identifiers, plus a start index and length
        /// in place of an argument array. It returns early unless the map is loaded, the thread has
        /// a trace map, and that map tracks thisIntPin. This check applies to every rule, unlike
        /// the assessment-only check in the other callbacks. No assess scope is started here.
        /// </summary>
        private void RefStructSliceSensorDelegate_Callback(string ruleId, long returnIntPin, long thisIntPin, int startIndex, int length)
        {
            var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;

            // Check the IntPin of the ThisObejct to see if it's tracked
            if (_ruleActionMap == null || traceMap == null || !traceMap.IsIntPinTracked(thisIntPin)) return;

            Rule rule = null;
            try
            {
                var ruleActionPair = _ruleActionMap.GetRuleActionForId(ruleId);
                if (ruleActionPair == null) return;
                rule = ruleActionPair.Rule;
				
                using (var _ = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(ruleActionPair))
                    {
                        // The rule's parameter count chooses the arguments: one parameter gets
                        // {startIndex}, two get {startIndex, length}. Any other count throws, and
                        // the catch below logs it. A null SigInfo or parameter list ends the call
                        // silently.
                        var parameterTypes = rule.SigInfo?.ParameterTypes;
                        if (parameterTypes == null) return;

                        object[] methodParameters;
                        if (parameterTypes.Length == 1)
                            methodParameters = new object[] { startIndex };
                        else if (parameterTypes.Length == 2)
                            methodParameters = new object[] { startIndex, length };
                        else
                            throw new Exception($"Rule.SigInfo Mismatch for RefStructSliceSensorDelegate_Callback - Rule: '{ruleId}' SigInfo: '{ruleActionPair.Rule?.SigInfo?.GetSignature(false)}'");

                        // The two long values are boxed as the context's return and this objects,
                        // and metadata is null.
                        var context = new DataflowContext(ruleId, returnIntPin, thisIntPin, methodParameters, null);
                        ruleActionPair.Action.Execute(ref context);
                    }
            }
            catch (AttackBlockedException)
            {
                // do not bury this. it is expected behavior
                throw;
            }
            catch (Exception e)
            {
                // The context from the try block is out of scope here, so a new one is built. It
                // always carries both startIndex and length, whatever the rule's parameter count.
                var errorContext = new DataflowContext(ruleId, returnIntPin, thisIntPin, new object[] { startIndex, length }, null);
                LogError(errorContext.RuleId, errorContext.ReturnObject, errorContext.ParamArray, errorContext.ThisObject, rule, e);
            }
        }

        /// <summary>
        /// Builds and writes the warning inside a scope from the assess scope helper. The value
        /// strings are computed before Logger.Warn, but the message itself is passed as a lambda.
        /// If any of this throws, both exceptions are wrapped in an AggregateException and logged
        /// as an error that carries only the rule id and the masked URI.
        /// </summary>
        private void LogError(string ruleId, object returnObject, object[] paramArray, object thisObject, Rule rule, Exception e)
        {
            using (_assessScopeHelper.StartScope(shouldScope: true))
            {
                var requestData = _threadDataContainer.ThreadData.Request;
                try
                {
                    // Request is null when the event fires outside a request, and the URI is then
                    // logged as empty.
                    var uri = requestData != null ? requestData.Uri : String.Empty;

                    var returnValue = GetStringValueOfObject(returnObject, rule?.SigInfo?.ReturnType);
                    // GetStringValueOfObject renders the whole array as a single obj[]{...}
                    // string, so joining a one-element array returns that string unchanged.
                    var paramValues = String.Join(",", new string[] { GetStringValueOfObject(paramArray, null) });
                    var thisValue = GetStringValueOfObject(thisObject, rule?.SigInfo?.ClassType);

                    Logger.Warn(e, () => $"Unhandled Sensor Callback Exception. (RuleID: '{ruleId}', Sig: '{rule?.MethodSignature}', " +
                                                   $"Request: '{DalteNo.Logs.Log.Mask(uri)}', " +
                                                   $"MethodCall Return: '{DalteNo.Logs.Log.Mask(returnValue)}', " +
                                                   $"MethodCall This: '{DalteNo.Logs.Log.Mask(thisValue)}', " +
                                                   $"MethodCall Params: '{DalteNo.Logs.Log.Mask(paramValues)}', " +
                                                   $"FullStack: {DalteNo.Logs.Log.Mask(e.StackTrace)})");
                }
                catch (Exception ex)
                {
                    var aEx = new AggregateException(new Exception[] { ex, e });
                    var uri = requestData != null ? requestData.Uri : String.Empty;

                    Logger.Error(aEx, $"Error logging exception. (RuleID: '{ruleId}', URI: '{DalteNo.Logs.Log.Mask(uri)}')");
                }
            }
        }

        /// <summary>
        /// Null renders as the quoted text 'null', and a NameValueCollection type name is returned
        /// by itself without calling ToString on the value. Longer results are cut: a
        /// 1200-character value keeps its first 985 characters plus the 15-character marker, giving
        /// exactly 1000.
        /// </summary>
        static string GetStringValueOfObject(object o, string typeName = null)
        {
            if (o == null)
                return "'null'";

            if (typeName == "System.Collections.Specialized.NameValueCollection")
                return typeName;

            string valueString = GetStringValueOfNonNullObject(o);
            if (valueString.Length > 1000)
            {
                valueString = valueString.Substring(0, 985) + "...TRUNCATED...";
            }

            return valueString;
        }

        /// <summary>
        /// A string[] is joined with commas and a char[] becomes one string. Any other object[]
        /// recurses into each element through GetStringValueOfObject without a type name, so each
        /// element is truncated on its own and the whole result is truncated again by the caller.
        /// Other values, including value-type arrays such as int[], fall through to ToString.
        /// </summary>
        static string GetStringValueOfNonNullObject(object o)
        {
            // handle common easy to enumerate types
            if (o is string[] a)
                return "str[]{" + String.Join(",", a) + "}";
            else if (o is char[] c)
                return "char[]{" + new string(c, 0, c.Length) + "}";
            else if (o is object[] arr)
            {
                List<string> values = new List<string>();
                for (var i = 0; i < arr.Length; i++)
                    values.Add(GetStringValueOfObject(arr[i]));
                return "obj[]{" + String.Join(",", values.ToArray()) + "}";
            }

            return o.ToString();
        }
    }
}
