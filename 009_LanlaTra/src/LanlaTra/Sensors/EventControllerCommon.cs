/*
 * Connects a host that calls back through named delegates to the agent's per-request and assess
 * state. The constructor captures the assess and request contexts. Initialize takes the rule
 * action map from the sensor state, then hands each callback under a name to the delegate helper,
 * holding the propagator-scope flag true while it does so. Event callbacks wrap the incoming state
 * in a DataFlowContext and pass it to the rule action map, the sanitizer action or the validator
 * action. Start/stop skip callbacks switch analysis off for the current request under an id and
 * back on when that id is checked, and failures other than blocked attacks are logged and
 * swallowed.
 */
using System;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Control;
using LanlaTra.Protect;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Model.Securitybridge;
using LanlaTra.Sensors.Utilities;
using LanlaTra.TrackingSrc;

namespace LanlaTra.Sensors
{
    public class EventControllerCommon : ISensorPlugin
    {
        /// <summary>
        /// Not readonly because Initialize assigns it from the sensor state, not the constructor.
        /// </summary>
        private RuleActionMap ruleActionMap;
        private readonly SensorsInitState sensorState;
        private readonly IDelegateHelper delegateHelper;
        private readonly PotentialSanitizerAction potentialSanitizerAction;
        private readonly PotentialValidatorAction potentialValidatorAction;
        private readonly IAssessContext assessContext;
        private readonly IRequestContext requestContext;

        public EventControllerCommon(
            SensorsInitState sensorState,
            IAgentContext agentContext,
            IDelegateHelper delegateHelper,
            PotentialSanitizerAction potentialSanitizerAction,
            PotentialValidatorAction potentialValidatorAction)
        {
            this.sensorState = sensorState;
            this.delegateHelper = delegateHelper;
            this.potentialSanitizerAction = potentialSanitizerAction;
            this.potentialValidatorAction = potentialValidatorAction;
            // The assess and request contexts are read once here, and every callback reads and
            // writes its flags through these two references.
            assessContext = agentContext.Assess;
            requestContext = agentContext.Request;
        }

        public void Initialize()
        {
            // Taken before Setup, because the callbacks handed out there read this map when the
            // host invokes them.
            this.ruleActionMap = sensorState.RuleActionMap;

            // The flag is true for the whole of Setup and reset in the finally, so it is false
            // after Initialize even if Setup throws an exception it does not catch.
            assessContext.IsInsidePropagatorScope = true;
            try
            {
                Setup();
            }
            finally
            {
                assessContext.IsInsidePropagatorScope = false;
            }
        }

        public bool GetShouldRequestBeAnalyzed_Callback()
        {
            return requestContext.ShouldRequestBeAnalyzed;
        }

        public void SetShouldRequestBeAnalyzed_Callback(bool value)
        {
            requestContext.ShouldRequestBeAnalyzed = value;
        }

        public bool GetIsInsidePropagatorScope_Callback()
        {
            return assessContext.IsInsidePropagatorScope;
        }

        public void SetIsInsidePropagatorScope_Callback(bool value)
        {
            assessContext.IsInsidePropagatorScope = value;
        }

        private void Setup()
        {
            try
            {
                // Getters go through the Flag variant and setters, which take a bool, through the
                // Bool variant, each under the name passed as the first argument.
                this.delegateHelper.CreateAndPopulateInstanceFlagDelegate("GetShouldRequestBeAnalyzedDelegate", this.GetShouldRequestBeAnalyzed_Callback);
                this.delegateHelper.CreateAndPopulateInstanceBoolDelegate("SetShouldRequestBeAnalyzedDelegate", this.SetShouldRequestBeAnalyzed_Callback);

                this.delegateHelper.CreateAndPopulateInstanceFlagDelegate("GetIsInsidePropagatorScopeDelegate", this.GetIsInsidePropagatorScope_Callback);
                this.delegateHelper.CreateAndPopulateInstanceBoolDelegate("SetIsInsidePropagatorScopeDelegate", this.SetIsInsidePropagatorScope_Callback);

                // The cast to Action<object> fixes the delegate type passed to the helper for
                // these object-taking callbacks.
                this.delegateHelper.CreateAndPopulateInstanceObjectDelegate("SensorEventDelegate", (Action<object>)this.SensorDelegate_Callback, true);
                this.delegateHelper.CreateAndPopulateInstanceObjectDelegate("PotentialSanitizerDelegate", (Action<object>)this.PotentialSanitizerDelegate_Callback, true);
                this.delegateHelper.CreateAndPopulateInstanceObjectDelegate("PotentialValidatorDelegate", (Action<object>)this.PotentialValidatorDelegate_Callback, true);

                this.delegateHelper.CreateAndPopulateInstanceObjectDelegate("StartAnalysisSkipDelegate", (Action<object>)this.StartAnalysisSkipDelegate_Callback, true);
                this.delegateHelper.CreateAndPopulateInstanceObjectDelegate("StopAnalysisSkipDelegate", (Action<object>)this.StopAnalysisSkipDelegate_Callback, true);
            }
            catch (InvalidCastException ex)
            {
                Logging.LogError($"Could not set {nameof(EventControllerCommon)} delegate fields.  Application will not be analyzed. Error: {ex}");
            }
            catch (DelegateHelperException ex)
            {
                Logging.LogError($"Could not set {nameof(EventControllerCommon)} delegate fields.  Application will not be analyzed. Error: {ex}");
            }
        }

        public void SensorDelegate_Callback(object state)
        {
            // A null state or a missing trace map returns at once, so no DataFlowContext is built
            // and no action runs.
            if (state == null)
            {
                return;
            }

            if (this.assessContext.TraceMap == null)
            {
                return;
            }

            DataFlowContext dataFlowContext = new DataFlowContext(state);
            try
            {
                // Passed by ref so the action can change the context, and the catch below reads
                // RuleId and the call values from the possibly updated copy.
                this.ruleActionMap.ExecuteAction(ref dataFlowContext);
            }
            catch (AttackBlockedException)
            {
                // AttackBlockedException is rethrown so it reaches the host. Every other exception
                // is only logged.
                throw;
            }
            catch (Exception ex)
            {
                LogAndSwallowException(dataFlowContext.RuleId, dataFlowContext.ReturnObject, dataFlowContext.ParamArray, dataFlowContext.ThisObject, ex);
            }
        }

        public void PotentialSanitizerDelegate_Callback(object state)
        {
            if (state == null)
            {
                return;
            }

            if (this.assessContext.TraceMap == null)
            {
                return;
            }

            DataFlowContext dataFlowContext = new DataFlowContext(state);
            try
            {
                // Original's string form, or null when Original is null; the action gets it
                // alongside the context.
                var originalValueStr = dataFlowContext.Original?.ToString();
                this.potentialSanitizerAction.Execute(originalValueStr, ref dataFlowContext);
            }
            catch (Exception ex)
            {
                // Rule id 0 is logged because this path does not read a rule id from the context.
                LogAndSwallowException(0, dataFlowContext.ReturnObject, dataFlowContext.ParamArray, dataFlowContext.ThisObject, ex);
            }
        }

        public void PotentialValidatorDelegate_Callback(object state)
        {
            if (state == null)
            {
                return;
            }

            if (this.assessContext.TraceMap == null)
            {
                return;
            }

            DataFlowContext dataFlowContext = new DataFlowContext(state);
            try
            {
                var originalValueStr = dataFlowContext.Original?.ToString();
                this.potentialValidatorAction.Execute(originalValueStr, ref dataFlowContext);
            }
            catch (Exception ex)
            {
                LogAndSwallowException(0, dataFlowContext.ReturnObject, dataFlowContext.ParamArray, dataFlowContext.ThisObject, ex);
            }
        }

        public void StartAnalysisSkipDelegate_Callback(object state)
        {
            // Only an object[] with exactly two elements is acted on; any other shape is ignored.
            // The casts need a boxed long and a boxed bool, so a boxed int in the first slot
            // throws InvalidCastException.
            if (state is object[] args)
            {
                if ((args?.Length == 2))
                {
                    StartAnalysisSkip((long)args[0], (bool)args[1]);
                }
            }
        }

        private void StartAnalysisSkip(long id, bool reqMatch)
        {
            // Acts only while analysis is on, so a second start before a stop keeps the first id
            // and does nothing.
            if (requestContext.ShouldRequestBeAnalyzed)// toggle analysis off, if not already off
            {
                RequestContext req = requestContext.Current;
                if (req == null)
                {
                    return;
                }

                // With reqMatch set, analysis is switched off only for GET requests whose query
                // string lacks "__VIEWSTATE". For example, a POST returns here and stays analyzed.
                if (reqMatch)
                {
                    if (req.Method != "GET")
                    {
                        return;
                    }

                    if (req.QueryString.Contains("__VIEWSTATE"))
                    {
                        return;
                    }
                }

                // The id is stored on the request so that StopAnalysisSkip can switch analysis
                // back on only for a matching id.
                req.SetDeadzoneId(id);
                requestContext.ShouldRequestBeAnalyzed = false;
            }
        }

        public void StopAnalysisSkipDelegate_Callback(object state)
        {
            // The state must be a boxed long. A null or other type makes the cast throw.
            StopAnalysisSkip((long)state);
        }

        public void StopAnalysisSkip(long fnId)
        {
            var req = requestContext.Current;
            if (req != null)
            {
                // Analysis is turned back on only when the request's check accepts this id.
                // Otherwise the skip stays in effect.
                if (req.CheckDeadzoneId(fnId))
                {
                    requestContext.ShouldRequestBeAnalyzed = true;
                }
            }
        }

        private void LogAndSwallowException(int ruleId, object ret, object[] ps, object ts, Exception ex)
        {
            RequestContext request = requestContext.Current;
            try
            {
                // An empty string stands in for the URI when there is no current request.
                var requestUri = request == null ? string.Empty : request.Uri;

                // When the log level is at least Info, the formatted return value, this object and
                // parameters are added. this_str holds ret and ret_str holds ts, so each label in
                // the message gets its matching value.
                if (Logging.LogLevel >= LogLevel.Info)
                {
                    var this_str = EventControllerCommon.MakeLoggable(ret);
                    // MakeLoggable formats the whole array as one "obj[]{...}" string, so the Join
                    // over that single string returns it unchanged.
                    var params_str = ps == null ? string.Empty : string.Join(",", EventControllerCommon.MakeLoggable(ps));
                    var ret_str = EventControllerCommon.MakeLoggable(ts);

                    Logging.LogError($"Unhandled Exception in DataFlowSensorEvent. RuleID:{ruleId}. Error:{ex}. Request:{requestUri}. MethodCall ret:'{this_str}' this:'{ret_str}' params:'{params_str}' FullStack:{Environment.StackTrace}");
                }
                else
                    Logging.LogError($"Unhandled Exception in DataFlowSensorEvent. RuleID:{ruleId}. Error:{ex}. Request:{requestUri}. FullStack:{Environment.StackTrace}");
            }
            catch (Exception innerException)
            {
                var requestUri = request == null ? string.Empty : request.Uri;
                Logging.LogError($"Error logging exception. RuleID:{ruleId} Error:{innerException}. Original Error:{ex}. URI:{requestUri}");
            }
            // WE MUST SWALLOW ALL EXCEPTIONS HERE TO MAXIMIZE CUSTOMER CUSTOMER SUCCESS
        }

        /// <summary>
        /// Text over 1000 characters keeps its first 985 and gains the 15-character marker. For
        /// example, 1200 characters become exactly 1000.
        /// </summary>
        private static string MakeLoggable(object o) //This function cannot return NULL, and does extra formatting for arrays
        {
            if (o == null)
            {
                return "'null'";
            }

            string ret = EventControllerCommon.KeyValueFormat(o);

            if (ret.Length > 1000)
            {
                ret = ret.Substring(0, 985) + "...TRUNCATED...";
            }

            return ret;
        }

        /// <summary>
        /// Arrays are formatted by element and anything else uses ToString.
        /// </summary>
        private static string KeyValueFormat(object o)
        {
            if (o is string[] sa)
            {
                return "str[]{" + string.Join(",", sa) + "}";
            }

            if (o is char[] ca)
            {
                return "char[]{" + new string(ca) + "}";
            }

            // A string[] also matches object[] through array covariance, so the string[] test must
            // come first. Each element goes through MakeLoggable, so nulls show as 'null' and each
            // element is cut on its own.
            if (o is object[] oa)
            {
                System.Collections.Generic.List<string> answer = new System.Collections.Generic.List<string>();
                foreach (object e in oa)
                {
                    answer.Add(MakeLoggable(e));
                }

                return "obj[]{" + string.Join(",", answer.ToArray()) + "}";
            }

            return o.ToString();
        }
    }
}
