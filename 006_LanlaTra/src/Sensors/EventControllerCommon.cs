/*
 * Wires this sensor's public callbacks into named delegates through the delegate helper, so
 * outside callers can read and set the request's analysis flag and the propagator-scope flag, run
 * rule, sanitizer and validator actions on method-call state, and start or stop an analysis skip.
 * Initialize must run first: it caches the rule action map that SensorDelegate_Callback uses and
 * registers the delegates with the propagator-scope flag held true. The action callbacks wrap the
 * raw state in a DataFlowContext and do nothing when the state is null or there is no trace map.
 * Failures are logged with the request URI rather than rethrown, except AttackBlockedException
 * from rule actions. The skip callbacks share a deadzone id on the current request to switch
 * ShouldRequestBeAnalyzed off and back on.
 */
using System;
using System.Collections.Generic;
using DalteNo;
using DalteNo.Agent.Recommendations.RuleKeys;
using DalteNo.Context;
using DalteNo.Logs;
using DalteNo.Profiling.Trace;
using DalteNo.Profiling.Trace.Actions;
using DalteNo.Redirection;
using Telrario.Domain;
using LanlaTra.Actions;
using LanlaTra.Assess;
using LanlaTra.Assess.DataFlow.Control;
using LanlaTra.Assess.Traces.Trace;
using LanlaTra.Protect;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Sensors
{
    public class EventControllerCommon : ISensorPlugin
    {
        /// <summary>
        /// Set in Initialize rather than the constructor, so it stays null until Initialize has
        /// run.
        /// </summary>
        private RuleActionMap _ruleActionMap;
        private readonly SensorsInitState _sensorState;
        private readonly IDelegateHelper _delegateHelper;
        private readonly PotentialSanitizerAction _potentialSanitizerAction;
        private readonly PotentialValidatorAction _potentialValidatorAction;
        private readonly IAssessContext _assessContext;
        private readonly IRequestContext _requestContext;

        public EventControllerCommon(
            SensorsInitState sensorState,
            IAgentContext agentContext,
            IDelegateHelper delegateHelper,
            PotentialSanitizerAction potentialSanitizerAction,
            PotentialValidatorAction potentialValidatorAction)
        {
            _sensorState = sensorState;
            _delegateHelper = delegateHelper;
            _potentialSanitizerAction = potentialSanitizerAction;
            _potentialValidatorAction = potentialValidatorAction;

            // Only the assess and request sub-contexts are kept. The agent context itself is not
            // stored.
            _assessContext = agentContext.Assess;
            _requestContext = agentContext.Request;
        }

        public void Initialize()
        {
            _ruleActionMap = _sensorState.RuleActionMap;
            // Held true while the delegates are registered. The finally block always writes false,
            // not the earlier value, even when registration throws.
            _assessContext.IsInsidePropagatorScope = true;

            try
            {
                SetContainerDelegates();
            }
            finally
            {
                _assessContext.IsInsidePropagatorScope = false;
            }
        }

        /// <summary>
        /// These four accessors are public so they can be handed to the delegate helper as
        /// callbacks. They read and write the shared contexts directly.
        /// </summary>
        public bool GetShouldRequestBeAnalyzed_Callback()
        {
            return _requestContext.ShouldRequestBeAnalyzed;
        }

        public void SetShouldRequestBeAnalyzed_Callback(bool value)
        {
            _requestContext.ShouldRequestBeAnalyzed = value;
        }

        public bool GetIsInsidePropagatorScope_Callback()
        {
            return _assessContext.IsInsidePropagatorScope;
        }

        public void SetIsInsidePropagatorScope_Callback(bool value)
        {
            _assessContext.IsInsidePropagatorScope = value;
        }

        private void SetContainerDelegates()
        {
            // Registration stops at the first failure, so any names after it stay unregistered.
            // Only InvalidCastException and DelegateHelperException are logged here. Other
            // exceptions reach Initialize, whose finally block still runs.
            try
            {
                _delegateHelper.CreateAndPopulateInstanceFlagDelegate(
                    "GetShouldRequestBeAnalyzedDelegate",
                    GetShouldRequestBeAnalyzed_Callback);
                _delegateHelper.CreateAndPopulateInstanceBoolDelegate(
                    "SetShouldRequestBeAnalyzedDelegate",
                    SetShouldRequestBeAnalyzed_Callback);
                _delegateHelper.CreateAndPopulateInstanceFlagDelegate(
                    "GetIsInsidePropagatorScopeDelegate",
                    GetIsInsidePropagatorScope_Callback);
                _delegateHelper.CreateAndPopulateInstanceBoolDelegate(
                    "SetIsInsidePropagatorScopeDelegate",
                    SetIsInsidePropagatorScope_Callback);
                _delegateHelper.CreateAndPopulateInstanceObjectDelegate("SensorEventDelegate",
                    SensorDelegate_Callback, true);
                _delegateHelper.CreateAndPopulateInstanceObjectDelegate("PotentialSanitizerDelegate",
                    PotentialSanitizerDelegate_Callback, true);
                _delegateHelper.CreateAndPopulateInstanceObjectDelegate("PotentialValidatorDelegate",
                    PotentialValidatorDelegate_Callback, true);
                _delegateHelper.CreateAndPopulateInstanceObjectDelegate("StartAnalysisSkipDelegate",
                    StartAnalysisSkipDelegate_Callback, true);
                _delegateHelper.CreateAndPopulateInstanceObjectDelegate("StopAnalysisSkipDelegate",
                    StopAnalysisSkipDelegate_Callback, true);
            }
            catch (InvalidCastException e)
            {
                Logging.LogError($"Could not set {nameof(EventControllerCommon)} delegate fields.  " +
                                 $"Application will not be analyzed. Error: {e}");
            }
            catch (DelegateHelperException e)
            {
                Logging.LogError($"Could not set {nameof(EventControllerCommon)} delegate fields.  " +
                                 $"Application will not be analyzed. Error: {e}");
            }
        }

        public void SensorDelegate_Callback(object state)
        {
            // state is the methodCall object containing:
            // RuleId: NOT USED
            // Source: NOT USED
            // ReturnObject: ModifiedObject, string[] , or object[]
            // ParamArray: string[], or object[]
            // ThisObject: NOT USED
            if (state == null)
            {
                return;
            }

            // Both guards return silently, so a null state or a missing trace map produces no
            // action and no log entry.
            if (_assessContext.TraceMap == null)
            {
                return;
            }

            var methodCall = new DataFlowContext(state);
            try
            {
                // The context is passed by ref, so the action may replace it. The catch below then
                // logs the fields of whatever context it holds.
                _ruleActionMap.ExecuteAction(ref methodCall);
            }
            catch (AttackBlockedException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogError(methodCall.RuleId, methodCall.ReturnObject, methodCall.ParamArray, methodCall.ThisObject, e);
            }
        }

        public void PotentialSanitizerDelegate_Callback(object state)
        {
            // Expects same as sensor delegate.
            if (state == null)
            {
                return;
            }

            if (_assessContext.TraceMap == null)
            {
                return;
            }

            var methodCall = new DataFlowContext(state);
            try
            {
                // A null Original becomes a null string. The text and the context go to the action
                // together.
                var original = methodCall.Original?.ToString();
                _potentialSanitizerAction.Execute(original, ref methodCall);
            }
            catch (Exception e)
            {
                // Logs 0 as the rule id, not methodCall.RuleId. This callback has no
                // AttackBlockedException rethrow, so every exception is swallowed.
                LogError(0, methodCall.ReturnObject, methodCall.ParamArray, methodCall.ThisObject, e);
            }
        }

        public void PotentialValidatorDelegate_Callback(object state)
        {
            // Expects same as sensor delegate.
            if (state == null)
            {
                return;
            }

            if (_assessContext.TraceMap == null)
            {
                return;
            }

            var methodCall = new DataFlowContext(state);
            try
            {
                var original = methodCall.Original?.ToString();
                _potentialValidatorAction.Execute(original, ref methodCall);
            }
            catch (Exception e)
            {
                LogError(0, methodCall.ReturnObject, methodCall.ParamArray, methodCall.ThisObject, e);
            }
        }

        public void StartAnalysisSkipDelegate_Callback(object state)
        {
            // State contains a list of the following objects: 1) fnId, 2) restrictedToGet
            var args = state as object[];

            // Any state that is not a two-element object[] is ignored. The unboxing casts still
            // throw when the elements are not exactly a long and a bool; for example, a boxed int
            // in slot 0 throws InvalidCastException.
            if (args != null && args.Length == 2)
            {
                StartAnalysisSkip((long)args[0], (bool)args[1]);
            }
        }

        private void StartAnalysisSkip(long fnId, bool restrictedToGet)
        {
            // A skip starts only while analysis is on. A nested start during an active skip
            // returns here, and SetDeadzoneId is not called again.
            if (!_requestContext.ShouldRequestBeAnalyzed)
            {
                return;
            }

            var currentRequest = _requestContext.Current;
            if (currentRequest == null)
            {
                return;
            }

            // With restrictedToGet, only GET requests whose query string lacks "__VIEWSTATE" are
            // skipped. The comparison is ordinal and case-sensitive, so a POST, or a method of
            // "get", returns with analysis left on.
            if (restrictedToGet)
            {
                if (!"GET".Equals(currentRequest.Method))
                {
                    return;
                }

                if (currentRequest.QueryString.Contains("__VIEWSTATE"))
                {
                    return;
                }
            }

            // Records fnId on the request and then turns analysis off. StopAnalysisSkip turns it
            // back on only when CheckDeadzoneId accepts the id it is given.
            currentRequest.SetDeadzoneId(fnId);
            _requestContext.ShouldRequestBeAnalyzed = false;
        }

        /// <summary>
        /// Unlike the start callback there is no guard: a null state throws NullReferenceException
        /// and a non-long state throws InvalidCastException.
        /// </summary>
        public void StopAnalysisSkipDelegate_Callback(object state)
        {
            // State contains a the long fnId
            StopAnalysisSkip((long)state);
        }

        /// <summary>
        /// This does not check the current flag. It sets ShouldRequestBeAnalyzed to true whenever
        /// CheckDeadzoneId(fnId) returns true for the current request.
        /// </summary>
        public void StopAnalysisSkip(long fnId)
        {
            var currentRequest = _requestContext.Current;
            if (currentRequest == null)
            {
                return;
            }

            if (currentRequest.CheckDeadzoneId(fnId))
            {
                _requestContext.ShouldRequestBeAnalyzed = true;
            }
        }

        private void LogError(int ruleId, object returnObject, object[] paramArray, object thisObject,
            Exception e)
        {
            // This method is separated since we construct error strings.
            var currentRequest = _requestContext.Current;
            // String building sits inside the try, so a throwing ToString on a logged value falls
            // to the catch. The catch logs a shorter line with both exceptions.
            try
            {
                var uri = currentRequest == null ? string.Empty : currentRequest.Uri;
                // Call values are turned into strings only at Trace level, since they can be very
                // large.
                if (Logging.LogLevel >= LogLevel.Trace)
                {
                    // be very wary with strings, as they may contain MASSIVE input strings...
                    var ret = GetStringValueOfObject(returnObject);
                    // A non-null array becomes a single string such as str[]{a,b} or obj[]{...},
                    // with its elements already comma-separated.
                    var args = paramArray == null ? string.Empty : string.Join(",", GetStringValueOfObject(paramArray));
                    var self = GetStringValueOfObject(thisObject);
                    Logging.LogError("Unhandled Exception in DataFlowSensorEvent. RuleID:" + ruleId +
                                     ". Error:" + e + ". Request:" + uri +
                                     ". MethodCall" +
                                     " ret:'" + ret + "'" +
                                     " this:'" + self + "'" +
                                     " params:'" + args + "'" +
                                     " FullStack:" + Environment.StackTrace);
                }
                else
                {
                    Logging.LogError("Unhandled Exception in DataFlowSensorEvent. RuleID:" + ruleId +
                                     ". Error:" + e + ". Request:" + uri +
                                     ". FullStack:" + Environment.StackTrace);
                }
            }
            catch (Exception e2)
            {
                var uri = currentRequest == null ? string.Empty : currentRequest.Uri;
                Logging.LogError("Error logging exception. RuleID:" + ruleId +
                                 " Error:" + e2 + ". Original Error:" + e + ". URI:" + uri);
            }
        }

        /// <summary>
        /// Null becomes the quoted text 'null'. Longer results are cut to 985 characters plus the
        /// 15-character "...TRUNCATED...". For example, a 1500-character string becomes exactly
        /// 1000 characters.
        /// </summary>
        private static string GetStringValueOfObject(object o)
        {
            if (o == null)
            {
                return "'null'";
            }

            var s = GetStringValueOfNonNullObject(o);
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (s.Length > 1000)
            {
                s = s.Substring(0, 985) + "...TRUNCATED...";
            }

            return s;
        }

        /// <summary>
        /// string[] is matched before object[] because array covariance makes a string[] also an
        /// object[]. Elements of an object[] go through GetStringValueOfObject, so each child is
        /// truncated on its own and nested arrays recurse. For example, {"a", null} gives
        /// obj[]{a,'null'}, and the caller truncates that whole result again.
        /// </summary>
        private static string GetStringValueOfNonNullObject(object o)
        {
            switch (o)
            {
                case string[] value:
                    return "str[]{" + string.Join(",", value) + "}";
                case char[] value:
                    return "char[]{" + new string(value) + "}";
                case object[] someObjects:
                    var list = new List<string>();
                    foreach (var child in someObjects)
                    {
                        list.Add(GetStringValueOfObject(child));
                    }

                    return "obj[]{" + string.Join(",", list.ToArray()) + "}";
                default:
                    return o.ToString();
            }
        }
    }
}
