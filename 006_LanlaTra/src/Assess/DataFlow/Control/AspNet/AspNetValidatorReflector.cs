using System;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Control.AspNet
{
    /// <summary>
    /// Reflector container for ASP.NET Rule validation interpreter
    /// </summary>
    public class AspNetValidatorReflector : IAspNetValidatorReflector
    {
        /// <summary>
        /// Object to sync initialization
        /// </summary>
        static readonly object _initLock = new object();

        /// <summary>
        /// Volatile because it may be set on separate threads. 
        /// </summary>
        static volatile bool _failedToInitialize;

        /// <summary>
        /// Volatile because it may be set on separate threads. 
        /// </summary>
        static volatile bool _initialized;

        /// <summary>
        /// Cached from BaseValidator on first successful Initialize and shared by every instance;
        /// read unchecked by the getters, so Initialize must have returned true first.
        /// </summary>
        static PropertyInfo _controlToValidateProp;

        static MethodInfo _getValueToValidate;

        static PropertyInfo _validationTypeProp;

        /// <summary>
        /// Gets the BaseCompareValidator.Type property
        /// 
        /// This is intended for AspNetValidatorInterpreters that have DoesNotValidateStringType = true.
        /// </summary>
        /// <param name="context">ref DataFlowContext</param>
        /// <returns>type value</returns>
        public string GetTypeValue(ref DataFlowContext context)
        {
            // Assumes ThisObject derives from BaseCompareValidator; on a plain BaseValidator
            // GetValue throws rather than returning null.
            return _validationTypeProp.GetValue(context.ThisObject).ToString();
        }

        /// <summary>
        /// Gets the name and value of the being validated by this ASP.NET Validator
        /// </summary>
        /// <param name="context">ref DataFlowContext</param>
        /// <returns>Contains details of validated control</returns>
        public AspNetValidatorDetails GetValidatedControlDetails(ref DataFlowContext context)
        {
            // ControlToValidate is the ID of the target control, not its value; the value is read
            // separately below.
            var controlToValidateObj = _controlToValidateProp.GetValue(context.ThisObject);
            if (controlToValidateObj == null)
            {
                Logging.LogVerbose(() => "_controlToValidateProp value is null.");
                return null;
            }

            var controlToValidateName = controlToValidateObj as string;
            if (string.IsNullOrEmpty(controlToValidateName))
            {
                Logging.LogVerbose(() => "controlToValidateName is null.");
                return null;
            }
            
            // GetControlValidationValue is non-public and takes the control ID, so it is invoked
            // by reflection with the name as its only argument.
            var valueToValidate = _getValueToValidate.Invoke(context.ThisObject, new object[] { controlToValidateName });
            if (valueToValidate == null)
            {
                Logging.LogVerbose(() => "valueToValidate is null.");
                return null;
            }

            // The value is stored as a string so it can be matched against tracked string data
            // later.
            return new AspNetValidatorDetails(
                controlToValidateName,
                valueToValidate.ToString());
        }

        /// <summary>
        /// Initializes reflected objects and methods from live object
        /// </summary>
        /// <returns>whether you can use this reflector. If initialization failed, you cant.</returns>
        public bool Initialize(ref DataFlowContext context)
        {
            // Fast path without the lock; both flags are volatile so a value set under the lock is
            // seen here.
            if (_initialized)
            {
                return _initialized;
            }
            // A failure is sticky for the process: once set, every later call returns false
            // without retrying the lookup.
            if (_failedToInitialize)
            {
                // Dont retry to initialize
                return _initialized;
            }

            lock (_initLock)
            {
                // Re-checked under the lock because another thread may have finished
                // initialization while this one waited.
                if (_initialized)
                {
                    return _initialized;
                }

                // Types are resolved from the assembly that defines BaseValidator, so the live
                // object's System.Web version is used rather than a compile-time reference.
                var definingType = context.ThisObject?.GetType();
                while (definingType != null && definingType.FullName != "System.Web.UI.WebControls.BaseValidator")
                {
                    definingType = definingType.BaseType;
                }

                var assembly = definingType?.Assembly;
                if (assembly == null)
                {
                    Logging.LogError("Failed to get assembly for RangeValidator ThisObject.GetType()");
                    _failedToInitialize = true;
                    return false;
                }

                var compareValidatorType = assembly.GetType("System.Web.UI.WebControls.BaseValidator");
                if (compareValidatorType == null)
                {
                    Logging.LogError("Failed to get BaseValidator type from assembly:{0}", assembly.FullName);
                    _failedToInitialize = true;
                    return false;
                }

                // Fields are assigned one by one, but _initialized is set only after all succeed,
                // so a partial set is never reported as usable.
                _controlToValidateProp = compareValidatorType.GetProperty("ControlToValidate");
                if (_controlToValidateProp == null)
                {
                    Logging.LogError("Failed to get ControlToValidate property from System.Web.UI.WebControls.BaseValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                _getValueToValidate = compareValidatorType.GetMethod(
                    "GetControlValidationValue",
                    flags);
                if (_getValueToValidate == null)
                {
                    Logging.LogError("Failed to get GetControlValidationValue method from System.Web.UI.WebControls.BaseValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                var baseCompareValidatorType = assembly.GetType("System.Web.UI.WebControls.BaseCompareValidator");
                if (baseCompareValidatorType == null)
                {
                    Logging.LogError("Failed to get BaseCompareValidator type from assembly:{0}", assembly.FullName);
                    _failedToInitialize = true;
                    return false;
                }

                _validationTypeProp = baseCompareValidatorType.GetProperty("Type");
                if (_validationTypeProp == null)
                {
                    Logging.LogError("Failed to get Type property from BaseCompareValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                // Set last so a reader that sees true also sees all three reflected members.
                _initialized = true;
                return true;
            }
        }
    }
}
