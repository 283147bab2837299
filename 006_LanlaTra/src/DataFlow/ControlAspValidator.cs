/*
 * Records a propagation event when an ASP.NET Web Forms validator accepts a value that is already
 * tracked. Execute first resolves reflection handles on BaseValidator and BaseCompareValidator,
 * once per process, from the assembly of the validator passed on the first call. If that lookup
 * fails, a static flag turns the action off for every instance from then on. Otherwise it reads
 * the ControlToValidate ID, fetches that control's value through the non-public
 * GetControlValidationValue, and looks the value up in the trace map. When it is found, it applies
 * the rule's control tag and appends a propagator event to that existing trace.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Sensors;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Myth;
using LanlaTra.Utilities;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// This captures validation events that are being validated in asp or aspx files via Validator controls.
    /// 
    /// Example:  app_Resources/SearchFood.aspx:21  <asp:CustomValidator id="SearchValidator" runat="server" ControlToValidate="Password" OnServerValidate="OnValidateSearch" ErrorMessage="Bad character in password." Display="static"/> 
    /// 
    /// </summary>
    public class ControlAspValidator : IDataFlowAction
    {
        /// <summary>
        /// Set once when any reflection lookup fails. From then on every Execute call, on any
        /// instance, returns at once for the rest of the process. Both flags are volatile so the
        /// unlocked checks in Initialize see writes made by the thread holding the lock.
        /// </summary>
        private static volatile bool _failedToInitialize;
        /// <summary>
        /// Becomes true only after all three static handles are assigned, so a thread that reads
        /// true can use them without taking the lock.
        /// </summary>
        private static volatile bool _initialized;

        /// <summary>
        /// Represents "System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()"
        /// "In the case of CompareValidator, if validating type 'trim', if String, you want to do no validation" 
        /// </summary>
        private readonly bool _doesNotValidateStringType;
        /// <summary>
        /// The rule supplies the tag that is applied, the signature info used for the snapshot, and
        /// the rule passed to the event factory.
        /// </summary>
        private ControlRule Rule { get; set; }

        private static readonly object _initLock = new object();

        /// <summary>
        /// Static and shared by all instances. This and the two handles below are assigned only
        /// inside the lock in Initialize.
        /// </summary>
        private static PropertyInfo _controlToValidateProp;

        private static MethodInfo _getValueToValidate;

        private static PropertyInfo _validationTypeProp;

        private readonly SensorsInitState _sensorState;
        private readonly IAssessContext _assessContext;

        public ControlAspValidator(ControlRule rule, IAssessContext assessContext, SensorsInitState sensorsInitState)
        {
            Rule = rule;
            _assessContext = assessContext;
            _sensorState = sensorsInitState;
            // Only this exact signature string turns on the String-type skip. Other validator
            // rules report regardless of their comparison type.
            if (rule.MethodSignature == "System.Boolean System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()")
            {
                _doesNotValidateStringType = true;
            }
        }

        public void Execute(ref DataFlowContext context)
        {
            // Must run before the static handles below are read. After the first successful call
            // it returns on its first check.
            Initialize(ref context);

            if (_failedToInitialize)
            {
                return;
            }

            // Only an explicit false return stops here. A null or non-bool return continues, so a
            // rule on a method without a bool result still reports.
            if (context.ReturnObject != null && context.ReturnObject is bool isOk && !isOk)
            {
                // isOk was returned false, meaning validator did not pass.
                return;
            }

            if (context.ThisObject == null)
            {
                Logging.LogVerbose($"Validator this object is null.");
                return;
            }

            if (_doesNotValidateStringType)
            {
                // Reads the comparison data type from BaseCompareValidator and compares its string
                // form to "string" ignoring case. For example, Type String ends the call without
                // an event.
                string val = _validationTypeProp.GetValue(context.ThisObject, null).ToString();
                if (string.Compare(val, "string", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return;
                }
            }

            // ControlToValidate holds the ID of the validated control, such as "Password" in the
            // summary example.
            object pathObject = _controlToValidateProp.GetValue(context.ThisObject, null);
            if (pathObject == null)
            {
                Logging.LogVerbose($"_controlToValidateProp value is null.");
                return;
            }

            string controlToValidateName = pathObject as string;
            if (string.IsNullOrEmpty(controlToValidateName))
            {
                Logging.LogVerbose($"controlToValidateName is null.");
                return;
            }

            // Passing the control ID to the non-public BaseValidator method returns that control's
            // current value, which is what the validator checked.
            object valueObject = _getValueToValidate.Invoke(context.ThisObject, new object[] { controlToValidateName });
            if (valueObject == null)
            {
                Logging.LogVerbose($"valueToValidate is null.");
                return;
            }

            // Non-string values turn into null here, and they end the call along with empty
            // strings.
            string valueToValidate = valueObject as string;
            if (string.IsNullOrEmpty(valueToValidate))
            {
                return;
            }

            // The validated value itself is the lookup key. A value that has no entry in the
            // assess context's trace map was never tracked, so nothing is recorded.
            if (!_assessContext.TraceMap.TryGetValue(valueToValidate, out AssessTrace trace))
            {
                // No trace to propagation
                return;
            }

            if (trace == null)
            {
                return;
            }

            // we have a path that matches a trace - add TAG_START to end of string.
            var tagRanges = LanlaTra.Model.TagCommands.Propagation.ControlTagCommand(trace.TopEvent.TagRanges, valueToValidate.Length, Rule.Tag);

            // ControlTagCommand gets the top event's tag ranges, the value's length and Rule.Tag.
            // If the result holds no tags, no snapshot or event is created.
            if (!tagRanges.HasTags())
            {
                // move on to the next source.
                return;
            }

            // Stack traces are captured only when propagator stack traces are enabled in the
            // sensor state.
            MethodSnapshot methodSnapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, Rule.SigInfo, _sensorState.EnablePropagatorStackTraces, false);
            // The matched trace is the single parent passed to the new event.
            AssessEvent evt = AssessEventFactory.CreateForPropagator(Rule, methodSnapshot, tagRanges, new List<AssessTrace>() { trace }, _assessContext);

            // The factory may return an event without a property dictionary, so one is created
            // before the two entries are added.
            if (evt.EventProperties == null)
            {
                evt.EventProperties = new Dictionary<string, string>();
            }
            evt.EventProperties.Add("control-validated", controlToValidateName);
            evt.EventProperties.Add("value-validated", valueToValidate);

            // The event is appended to the existing trace rather than starting a new trace, and
            // the whole trace is then logged.
            trace.Events.Add(evt);
            trace.LogTrace();
        }

        private static void Initialize(ref DataFlowContext context)
        {
            // Fast path without locking. Success and failure are both final, so after either one
            // Initialize does no work.
            if (_initialized)
            {
                return;
            }

            if (_failedToInitialize)
            {
                return;
            }

            // Only _initialized is rechecked inside the lock, so a thread that was waiting while
            // another thread failed repeats the lookup.
            lock (_initLock)
            {
                // Check if another thread beat us to it before waiting for lock.
                if (_initialized)
                {
                    return;
                }

                // Walks up from the runtime type to BaseValidator, so the assembly searched is the
                // one that defines the web controls even when ThisObject is a subclass from
                // another assembly. A null ThisObject, or a type without that base, leaves null
                // and leads to failure.
                Type validatorType = context.ThisObject?.GetType();
                while (validatorType != null && validatorType.FullName != "System.Web.UI.WebControls.BaseValidator")
                {
                    validatorType = validatorType.BaseType;
                }

                Assembly assembly = validatorType?.Assembly;
                if (assembly == null)
                {
                    Logging.LogError("Failed to get assembly for RangeValidator ThisObject.GetType()");
                    _failedToInitialize = true;
                    return;
                }

                // We need to get these statically because if the validator.Type is String, we need to know not to perform validation.
                Type baseValidatorType = assembly.GetType("System.Web.UI.WebControls.BaseValidator");
                if (baseValidatorType == null)
                {
                    Logging.LogError("Failed to get BaseValidator type from assembly:{0}", assembly.FullName);
                    _failedToInitialize = true;
                    return;
                }

                _controlToValidateProp = baseValidatorType.GetProperty("ControlToValidate");
                if (_controlToValidateProp == null)
                {
                    Logging.LogError("Failed to get ControlToValidate property from System.Web.UI.WebControls.BaseValidator type");
                    _failedToInitialize = true;
                    return;
                }

                // GetControlValidationValue is a non-public instance method, so the default public
                // lookup would not find it.
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;

                _getValueToValidate = baseValidatorType.GetMethod("GetControlValidationValue", flags);
                if (_getValueToValidate == null)
                {
                    Logging.LogError("Failed to get GetControlValidationValue method from System.Web.UI.WebControls.BaseValidator type");
                    _failedToInitialize = true;
                    return;
                }

                // CompareValidator extends BaseCompareValidator extends BaseValidator.
                Type baseCompareValidatorType = assembly.GetType("System.Web.UI.WebControls.BaseCompareValidator");
                if (baseCompareValidatorType == null)
                {
                    Logging.LogError("Failed to get BaseCompareValidator type from assembly:{0}", assembly.FullName);
                    _failedToInitialize = true;
                    return;
                }

                // Used only by instances with _doesNotValidateStringType, yet a failure to resolve
                // it turns off every instance.
                _validationTypeProp = baseCompareValidatorType.GetProperty("Type");
                if (_validationTypeProp == null)
                {
                    Logging.LogError("Failed to get Type property from BaseCompareValidator type");
                    _failedToInitialize = true;
                    return;
                }

                // Assigned last, so that any thread that sees true also sees all three handles
                // set.
                _initialized = true;
            }
        }
    }
}
