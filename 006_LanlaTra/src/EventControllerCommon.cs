/*
 * Connects sensor callbacks to the agent's request and assess contexts. Initialize copies the rule
 * action map from the sensor state and, with the propagator-scope flag raised, registers the
 * public callbacks with the delegate helper under string names. Sensor events are wrapped in a
 * DataFlowContext and run through the rule action map, while potential sanitizer and validator
 * events go to PotentialControlAction. The start and stop analysis-skip callbacks turn
 * ShouldRequestBeAnalyzed off and on around a function id kept on the current request. Failures
 * other than AttackBlockedException are logged with the request URI and, at debug level, with the
 * call's objects rendered as strings.
 */
using System;
using LanlaTra.ActionMap;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow.Control;
using LanlaTra.Sensors.Utilities;
using SensorsInit = LanlaTra.Sensors.SensorsInitState;

namespace LanlaTra
{
    public class EventControllerCommon: ISensorPlugin
    {
        /// <summary>
        /// Copied from the sensor state by Initialize, not the constructor, so it stays null until
        /// Initialize has run.
        /// </summary>
        private RuleActionMap _ruleActionMap;
        private readonly SensorsInit _sensorState;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IAssessContext _assessContext;
        private readonly IRequestContext _requestContext;

        public EventControllerCommon(SensorsInit sensorState, IAgentContext agentContext, IDelegateHelper delegateHelper)
        {
            _sensorState = sensorState;
            _delegateHelper = delegateHelper;
            _assessContext = agentContext.Assess;
            _requestContext = agentContext.Request;
        }

        public void Initialize()
        {
            _ruleActionMap = _sensorState.RuleActionMap;
            // The flag is raised while callbacks are registered and lowered in the finally even if
            // registration throws; it ends at false rather than at whatever value it held before.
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
        /// This getter and setter, and the two below, are registered by name in
        /// SetContainerDelegates so that code holding those delegates can read and write the two
        /// context flags.
        /// </summary>
        public bool GetShouldRequestBeAnalyzed_Callback() => _requestContext.ShouldRequestBeAnalyzed;

        public void SetShouldRequestBeAnalyzed_Callback(bool value) => _requestContext.ShouldRequestBeAnalyzed = value;

        public bool GetIsInsidePropagatorScope_Callback() => _assessContext.IsInsidePropagatorScope;

        public void SetIsInsidePropagatorScope_Callback(bool value) => _assessContext.IsInsidePropagatorScope = value;

        public void ProcessFinding(FindingSensors finding)
        {
        }

        /// <summary>
        /// Each public callback is handed to the delegate helper under a string name; the Flag,
        /// Bool and Object variants are used for a getter returning bool, a setter taking bool and
        /// a handler taking object.
        /// </summary>
        private void SetContainerDelegates()
        {
            try
            {
                _delegateHelper.CreateAndPopulateInstanceFlagDelegate(
                    "GetShouldRequestBeAnalyzedDelegate", GetShouldRequestBeAnalyzed_Callback);

                _delegateHelper.CreateAndPopulateInstanceBoolDelegate(
                    "SetShouldRequestBeAnalyzedDelegate", SetShouldRequestBeAnalyzed_Callback);

                _delegateHelper.CreateAndPopulateInstanceFlagDelegate(
                    "GetIsInsidePropagatorScopeDelegate", GetIsInsidePropagatorScope_Callback);

                _delegateHelper.CreateAndPopulateInstanceBoolDelegate(
                    "SetIsInsidePropagatorScopeDelegate", SetIsInsidePropagatorScope_Callback);

                _delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                    "SensorEventDelegate", SensorDelegate_Callback);

                _delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                    "PotentialSanitizerDelegate", PotentialSanitizerDelegate_Callback);

                _delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                    "PotentialValidatorDelegate", PotentialValidatorDelegate_Callback);

                _delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                    "StartAnalysisSkipDelegate", StartAnalysisSkipDelegate_Callback);

                _delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                    "StopAnalysisSkipDelegate", StopAnalysisSkipDelegate_Callback);
            }
            catch (InvalidCastException e)
            {
                // Only cast and delegate-helper failures are caught here; registrations after the
                // failing one are skipped, and other exception types propagate out of Initialize.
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
            // A null state, or no trace map on the assess context, means the event is dropped
            // without touching the rule action map.
            if (state == null)
            {
                return;
            }

            if (_assessContext.TraceMap == null)
            {
                return;
            }

            var dataContext = new LanlaTra.DataFlow.DataFlowContext(state);
            try
            {
                // The context is passed by ref, so whatever ExecuteAction sets on it is what the
                // logging below reports.
                _ruleActionMap.ExecuteAction(ref dataContext);
            }
            catch (LanlaTra.Protect.AttackBlockedException)
            {
                // A blocked attack is rethrown so it reaches the instrumented call; every other
                // exception is only logged.
                throw;
            }
            catch (Exception e)
            {
                LogError(dataContext.RuleId, dataContext.ReturnObject, dataContext.ParamArray, dataContext.ThisObject, e);
            }
        }

        public void PotentialSanitizerDelegate_Callback(object state)
        {
            if (state == null)
            {
                return;
            }

            var dataFlowContext = new LanlaTra.DataFlow.DataFlowContext(state);

            // A null Original gives a null signature rather than an exception.
            PotentialSecurityControl(dataFlowContext.Original?.ToString(), dataFlowContext.ReturnObject, dataFlowContext.ParamArray, dataFlowContext.ThisObject,
                PotentialSecurityControlType.Sanitizer);
        }

        public void PotentialValidatorDelegate_Callback(object state)
        {
            if (state == null)
            {
                return;
            }

            var dataFlowContext = new LanlaTra.DataFlow.DataFlowContext(state);

            PotentialSecurityControl(dataFlowContext.Original?.ToString(), dataFlowContext.ReturnObject, dataFlowContext.ParamArray, dataFlowContext.ThisObject,
                PotentialSecurityControlType.Validator);
        }

        private void PotentialSecurityControl(string sig, object returnObject, object[] paramArray, object thisObject, PotentialSecurityControlType controlType)
        {
            if (_assessContext.TraceMap == null)
            {
                return;
            }

            try
            {
                // The context is rebuilt from the unpacked return value, parameters and this
                // object, with null as the fourth argument.
                var dataFlowContext = new LanlaTra.DataFlow.DataFlowContext(returnObject, paramArray, thisObject, null);

                PotentialControlAction.Execute(sig, ref dataFlowContext, controlType, _assessContext, _requestContext);
            }
            catch (Exception e)
            {
                // This path has no rule id, so 0 is logged.
                LogError(0, returnObject, paramArray, thisObject, e);
            }
        }

        public void StartAnalysisSkipDelegate_Callback(object state)
        {
            // Only an object array of exactly two elements is handled and anything else is
            // ignored; the elements must be a boxed long and a boxed bool, because unboxing, say,
            // a boxed int as long throws InvalidCastException.
            if (state is object[] { Length: 2 } args)
            {
                StartAnalysisSkip((long)args[0], (bool)args[1]);
            }
        }

        private void StartAnalysisSkip(long fnId, bool restrictedToGet)
        {
            // No skip starts while analysis is already off, so a nested start cannot replace the
            // id recorded by an outer one.
            if (!_requestContext.ShouldRequestBeAnalyzed)
            {
                return;
            }

            var currentContext = _requestContext.Current;
            if (currentContext == null)
            {
                return;
            }

            if (restrictedToGet)
            {
                // String equality here is ordinal and case-sensitive, so only the exact method
                // text GET passes.
                if (currentContext.Method != "GET")
                {
                    return;
                }

                // Some 3rd party libraries will appear to execute a GET. __VIEWSTATE is sent to GET requests
                // on asp.net websites back to the client, so don't analyze those requests.
                if (currentContext.QueryString.Contains("__VIEWSTATE"))
                {
                    return;
                }
            }

            // The function id is recorded before analysis is switched off, since StopAnalysisSkip
            // needs an id to switch it back on.
            currentContext.SetDeadzoneId(fnId);
            _requestContext.ShouldRequestBeAnalyzed = false;
        }

        public void StopAnalysisSkipDelegate_Callback(object state)
        {
            // The state must be a boxed long; any other value, including null, makes the unboxing
            // cast throw.
            StopAnalysisSkip((long)state);
        }

        public void StopAnalysisSkip(long fnId)
        {
            var currentContext = _requestContext.Current;
            if (currentContext == null)
            {
                return;
            }

            // Analysis resumes only when CheckDeadzoneId accepts this id; StartAnalysisSkip is
            // where this code records one with SetDeadzoneId.
            if (currentContext.CheckDeadzoneId(fnId))
            {
                _requestContext.ShouldRequestBeAnalyzed = true;
            }
        }

        private void LogError(int ruleId, object returnObject, object[] paramArray, object thisObject, Exception e)
        {
            // Read before the try so the fallback message in the catch can still use it.
            var requestContext = _requestContext.Current;
            try
            {
                // With no current request the URI part of the message is empty.
                var requestedUri = requestContext == null ? string.Empty : requestContext.Uri;
                // A debug level log contains much more data.
                if (Logging.LogLevel >= LoggingLevel.Debug)
                {
                    var objReturnString = GetStringValueOfObject(returnObject);
                    // paramArray is an object[], so it is rendered by the object[] case as one
                    // obj[]{...} string, unless it is really a string[], which matches the str[]
                    // case first.
                    var paramString = paramArray == null ? string.Empty : string.Join(",", GetStringValueOfObject(paramArray));
                    var thisString =  GetStringValueOfObject(thisObject);
                    var error = $"Unhandled Exception in DataFlowSensorEvent. RuleID:{ruleId}. Error:{e}. Request:{requestedUri}. MethodCall ret:'{objReturnString}' this:'{thisString}' params:'{paramString}' FullStack:{Environment.StackTrace}";
                    Logging.LogError(error);
                }
                else
                {
                    var error = $"Unhandled Exception in DataFlowSensorEvent. RuleID:{ruleId}. Error:{e}. Request:{requestedUri}. FullStack:{Environment.StackTrace}";
                    Logging.LogError(error);
                }
            }
            catch (Exception exceptionLoggingError)
            {
                // Rendering the objects calls their ToString, which can throw; this fallback
                // leaves the objects out and keeps both exceptions and the URI.
                var requestedUri = requestContext == null ? string.Empty : requestContext.Uri;
                var error = $"Error logging exception. RuleID:{ruleId} Error:{exceptionLoggingError}. Original Error:{e}. URI:{requestedUri}";
                Logging.LogError(error);
            }
        }

        /// <summary>
        /// Takes an object and gets the string representation of the object to the extent that we can - we don't
        /// iterate over collections of object.
        /// </summary>
        private static string GetStringValueOfObject(object o)
        {
            if (o == null)
            {
                return "'null'";
            }
            var returnString = GetStringValueOfNonNullObject(o);
            // 1k is fine.
            if (returnString.Length > 1000)
            {
                // For example, a 1200-character result keeps its first 985 characters plus the
                // 15-character marker, 1000 in all; a result of exactly 1000 characters is kept
                // whole.
                returnString = returnString.Substring(0, 985) + "...TRUNCATED...";
            }
            return returnString;
        }

        private static string GetStringValueOfNonNullObject(object o)
        {
            switch (o)
            {
                // The string[] case must stay before object[], since array covariance makes a
                // string[] also match object[].
                case string[] stringArr:
                    return "str[]{" + string.Join(",", stringArr) + "}";
                case char[] chArr:
                    // The characters are joined with no separator, so {'a','b'} gives char[]{ab}.
                    return "char[]{" + new string(chArr, 0, chArr.Length) + "}";
                case object[] objArr:
                    var parts = new System.Collections.Generic.List<string>();
                    // Each element goes back through GetStringValueOfObject, so nulls show as
                    // 'null', nested arrays recurse and each element is truncated before the
                    // caller truncates the whole; {1, null} gives obj[]{1,'null'}.
                    foreach (var element in objArr)
                    {
                        parts.Add(GetStringValueOfObject(element));
                    }
                    return "obj[]{" + string.Join(",", parts.ToArray()) + "}";
                default:
                    return o.ToString();
            }
        }
    }
}
