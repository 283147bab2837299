/*
 * Reads ASP.NET validator internals through reflection on System.Web's BaseValidator and
 * BaseCompareValidator types. Initialize looks up one set of property and method handles and
 * caches them in static fields that every instance shares. GetTypeValue and
 * GetValidatedControlDetails then apply those handles to the validator in context.ThisObject, so
 * they must only be called after Initialize has returned true. The outcome of initialization is
 * kept for the life of the process: success and failure are both remembered, and a failed lookup
 * is not tried again.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI.WebControls;
using DalteNo.Logs;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Control.AspNet
{
    public class AspNetValidatorReflector : IAspNetValidatorReflector
    {
        /// <summary>
        /// Guards the one-time lookup. The volatile flags let later callers skip the lock once
        /// either outcome has been recorded.
        /// </summary>
        private static readonly object _syncRoot = new object();
        private static volatile bool _initialized = false;
        private static volatile bool _failure = false;
        private static PropertyInfo _controlToValidateProp;
        private static MethodInfo _getControlValidationValueMethod;
        private static PropertyInfo _typeProp;

        /// <inheritdoc/>
        public string GetTypeValue(ref DataFlowContext context)
        {
            // Type is declared on BaseCompareValidator, so ThisObject must derive from that class
            // here. The value is a ValidationDataType enum and is rendered by its name, such as
            // "Integer".
            return _typeProp.GetValue(context.ThisObject).ToString();
        }

        /// <inheritdoc/>
        public AspNetValidatorDetails GetValidatedControlDetails(ref DataFlowContext context)
        {
            // ControlToValidate holds the ID of the validated control. A null or empty value gives
            // no details.
            var controlToValidateObj = _controlToValidateProp.GetValue(context.ThisObject);
            if (controlToValidateObj is null)
            {
                Logging.LogVerbose(() => "_controlToValidateProp value is null.");
                return null;
            }
            if (controlToValidateObj is string controlToValidateName && !String.IsNullOrEmpty(controlToValidateName))
            {
                // The non-public GetControlValidationValue takes the control ID and returns that
                // control's current value. A null result also ends with no details.
                var valueToValidate = _getControlValidationValueMethod.Invoke(context.ThisObject, new object[] { controlToValidateName });
                if (valueToValidate is null)
                {
                    Logging.LogVerbose(() => "valueToValidate is null.");
                    return null;
                }
                return new AspNetValidatorDetails(controlToValidateName, valueToValidate.ToString());
            }
            Logging.LogVerbose(() => "controlToValidateName is null.");
            return null;
        }

        /// <inheritdoc/>
        public bool Initialize(ref DataFlowContext context)
        {
            // Fast path without the lock. Success and failure are both final, so callers after the
            // first do no reflection.
            if (_initialized)
            {
                return true;
            }

            if (_failure)
            {
                return false;
            }

            lock (_syncRoot)
            {
                // Checked again inside the lock because another thread may have finished
                // initializing while this one waited.
                if (_initialized)
                {
                    return true;
                }

                // The types are resolved from the assembly that defines BaseValidator, so they
                // match the loaded System.Web also for a validator subclass.
                var definingType = context.ThisObject?.GetType();
                // Walks up from the runtime type until it reaches BaseValidator. For a null
                // ThisObject, or a type outside that hierarchy, the walk ends at null, which is
                // recorded below as a permanent failure.
                while (definingType != null && definingType.FullName != "System.Web.UI.WebControls.BaseValidator")
                {
                    definingType = definingType.BaseType;
                }

                var assembly = definingType?.Assembly;
                if (assembly == null)
                {
                    Logging.LogError("Failed to get assembly for RangeValidator ThisObject.GetType()");
                    _failure = true;
                    return false;
                }

                var baseValidator = assembly.GetType("System.Web.UI.WebControls.BaseValidator");
                if (baseValidator == null)
                {
                    Logging.LogError("Failed to get BaseValidator type from assembly:{0}", assembly.FullName);
                    _failure = true;
                    return false;
                }

                _controlToValidateProp = baseValidator.GetProperty("ControlToValidate");
                if (_controlToValidateProp == null)
                {
                    Logging.LogError("Failed to get ControlToValidate property from System.Web.UI.WebControls.BaseValidator type");
                    _failure = true;
                    return false;
                }

                // GetControlValidationValue is not public, so the lookup needs NonPublic together
                // with Instance.
                var getControlValidationValue = BindingFlags.NonPublic | BindingFlags.Instance;
                _getControlValidationValueMethod = baseValidator.GetMethod("GetControlValidationValue", getControlValidationValue);
                if (_getControlValidationValueMethod == null)
                {
                    Logging.LogError("Failed to get GetControlValidationValue method from System.Web.UI.WebControls.BaseValidator type");
                    _failure = true;
                    return false;
                }

                var baseCompareValidator = assembly.GetType("System.Web.UI.WebControls.BaseCompareValidator");
                if (baseCompareValidator == null)
                {
                    Logging.LogError("Failed to get BaseCompareValidator type from assembly:{0}", assembly.FullName);
                    _failure = true;
                    return false;
                }

                _typeProp = baseCompareValidator.GetProperty("Type");
                if (_typeProp == null)
                {
                    Logging.LogError("Failed to get Type property from BaseCompareValidator type");
                    _failure = true;
                    return false;
                }

                // Set last, after every handle is assigned, so a thread that reads true on the
                // fast path also sees all three cached members.
                _initialized = true;
                return true;
            }
        }
    }
}
