/*
 * Reads values from ASP.NET validator controls through reflection. Initialize starts at the
 * runtime type of context.ThisObject and walks up its base types to BaseValidator, then takes the
 * assembly that defines it. From that assembly it caches, in static fields shared by every
 * instance, the ControlToValidate property, the non-public GetControlValidationValue method and
 * the BaseCompareValidator Type property. A failure sets a static flag, so later calls return
 * false without trying again. GetTypeValue and GetValidatedControlDetails use the cached members
 * directly, so they need a prior Initialize call that returned true.
 */
using System;
using System.Reflection;
using LanlaTra.Instrumentation;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Control.AspNet
{
    /// <summary>
    /// This class interacts with the ASP.NET validators
    /// </summary>
    public class AspNetValidatorReflector : IAspNetValidatorReflector
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(AspNetValidatorReflector));
        /// <summary>
        /// Set once any lookup fails and never cleared. It is volatile because Initialize reads it
        /// outside the lock.
        /// </summary>
        private static volatile bool _failedToInitialize;
        /// <summary>
        /// Written last inside the lock, after all three cached members are set. Being volatile, a
        /// true read outside the lock also sees those members.
        /// </summary>
        private static volatile bool _initialized;
        private static readonly object _initLock = new object();
        /// <summary>
        /// The three cached members are assigned only inside the lock in Initialize.
        /// </summary>
        private static PropertyInfo _controlToValidateProp;
        private static MethodInfo _getValueToValidate;
        private static PropertyInfo _validationTypeProp;

        /// <summary>
        /// Get the type string of the corresponding aspx validation controller
        /// </summary>
        public string GetTypeValue(ref DataflowContext context)
        {
            // Type is declared on BaseCompareValidator, so ThisObject must derive from it. The
            // caller compares the string form with "string", ignoring case.
            var result = _validationTypeProp.GetValue(context.ThisObject, null);
            return result.ToString();
        }

        /// <summary>
        /// Get the validation details for an ASP .NET validator.
        /// </summary>
        /// <param name="context">Dataflow context for the original method call.</param>
        /// <returns>An AspNetValidatorDetails, or null if details cannot be determined.</returns>
        public AspNetValidatorDetails GetValidatedControlDetails(ref DataflowContext context)
        {
            // ControlToValidate holds the ID of the control being validated, not the control
            // itself.
            var controlToValidateObj = _controlToValidateProp.GetValue(context.ThisObject, null);
            // Every path through the body returns, so the loop runs exactly once.
            while (true)
            {
                if (controlToValidateObj == null)
                {
                    Logger.Trace(() => "_controlToValidateProp value is null.");
                    return null;
                }

                // The pattern checks that the value is a string and binds it in one step. An empty
                // ID is rejected just like a null one.
                if (!(controlToValidateObj is string controlToValidateName) || string.IsNullOrEmpty(controlToValidateName))
                {
                    Logger.Trace(() => "controlToValidateName is null.");
                    return null;
                }

                // The non-public method takes the control ID and returns the control's current
                // value. Its result is turned into a string below.
                object valueToValidate = _getValueToValidate.Invoke(context.ThisObject, new[] { controlToValidateObj });
                if (valueToValidate == null)
                {
                    Logger.Trace(() => "valueToValidate is null.");
                    return null;
                }

                return new AspNetValidatorDetails(controlToValidateName, valueToValidate.ToString());
            }
        }

        public bool Initialize(ref DataflowContext context)
        {
            // Fast path without the lock once setup has succeeded.
            while (_initialized)
            {
                return _initialized;
            }

            // After a failure this returns false (_initialized is still false) and does not retry.
            while (_failedToInitialize)
            {
                return _initialized;
            }

            lock (_initLock)
            {
                // Checked again under the lock because another thread may have finished setup
                // while this one waited.
                while (_initialized)
                {
                    return _initialized;
                }

                // For example, RangeValidator goes up to BaseCompareValidator and then to
                // BaseValidator. A null ThisObject, or a hierarchy without BaseValidator, ends as
                // null.
                var baseValidator = context.ThisObject?.GetType();
                while (baseValidator != null && baseValidator.FullName != "System.Web.UI.WebControls.BaseValidator")
                {
                    baseValidator = baseValidator.BaseType;
                }

                var assembly = baseValidator?.Assembly;
                if (assembly == null)
                {
                    Logger.Error("Failed to get assembly for RangeValidator ThisObject.GetType()");
                    _failedToInitialize = true;
                    return false;
                }

                // Both base types are looked up in the assembly that defines BaseValidator, so a
                // validator subclass from another assembly works too.
                var validatorType = assembly.GetType("System.Web.UI.WebControls.BaseValidator");
                if (validatorType == null)
                {
                    Logger.Error("Failed to get BaseValidator type from assembly:{0}", assembly.FullName);
                    _failedToInitialize = true;
                    return false;
                }

                // This is a public property, found with the default binding flags.
                _controlToValidateProp = validatorType.GetProperty("ControlToValidate");
                if (_controlToValidateProp == null)
                {
                    _failedToInitialize = true;
                    Logger.Error("Failed to get ControlToValidate property from System.Web.UI.WebControls.BaseValidator type");
                    return false;
                }

                // GetControlValidationValue is a non-public instance member, so the default public
                // lookup would not find it.
                var bindingFlagData = BindingFlags.Instance | BindingFlags.NonPublic;
                _getValueToValidate = validatorType.GetMethod("GetControlValidationValue", bindingFlagData);
                if (_getValueToValidate == null)
                {
                    Logger.Error("Failed to get GetControlValidationValue method from System.Web.UI.WebControls.BaseValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                // The Type property lives on BaseCompareValidator, one level below BaseValidator,
                // so it is resolved from the same assembly.
                var baseCompareValidatorType = assembly.GetType("System.Web.UI.WebControls.BaseCompareValidator");
                if (baseCompareValidatorType == null)
                {
                    Logger.Error("Failed to get BaseCompareValidator type from assembly:{0}", assembly.FullName);
                    _failedToInitialize = true;
                    return false;
                }

                _validationTypeProp = baseCompareValidatorType.GetProperty("Type");
                if (_validationTypeProp == null)
                {
                    Logger.Error("Failed to get Type property from BaseCompareValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                // Set only after every member has been resolved, so no caller can see a partly
                // filled cache.
                _initialized = true;
                return true;
            }
        }
    } //class
}
