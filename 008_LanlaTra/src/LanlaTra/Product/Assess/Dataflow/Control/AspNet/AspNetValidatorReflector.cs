/*
 * Reads validator data from ASP.NET validator objects through reflection, so that System.Web is
 * not a compile-time dependency. Initialize must return true before GetTypeValue or
 * GetValidatedControlDetails is called, because both use the cached reflection members it sets.
 * Those members and the success and failure flags are static, so every instance shares them.
 * Initialize resolves them once from the first validator object it sees. After a success or a
 * failure, later calls return the cached outcome without retrying.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using NLog;
using System;
using System.Reflection;

namespace LanlaTra.Product.Assess.Dataflow.Control.AspNet
{
    /// <summary>
    /// Details of a control validating data from an associated web control
    /// </summary>
    public class AspNetValidatorDetails
    {
        public string ValidatedControlName { get; }
        public string ValidatedControlValue { get; }

        /// <summary>
        /// Built only by GetValidatedControlDetails, and only when both the control name and its
        /// validation value are non-null, with the value already converted to a string.
        /// </summary>
        public AspNetValidatorDetails(string validatedControlName, string validatedControlValue)
        {
            ValidatedControlName = validatedControlName;
            ValidatedControlValue = validatedControlValue;
        }
    }

    /// <summary>
    /// Reflection based methods to get validated web control data.
    /// Uses reflection to avoid adding as a dependency.
    /// </summary>
    public class AspNetValidatorReflector : IAspNetValidatorReflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AspNetValidatorReflector));

        /// <summary>
        /// Sticky failure flag: once set, Initialize returns false for the life of the process. It
        /// is volatile so the unlocked checks at the top of Initialize see writes made under the
        /// lock.
        /// </summary>
        private static volatile bool _failedToInitialize;
        private static volatile bool _initialized;
        private static readonly object _initLock = new object();
        /// <summary>
        /// The cached reflection members are null until Initialize succeeds. They are written under
        /// _initLock before _initialized is set.
        /// </summary>
        private static PropertyInfo _controlToValidateProp;
        private static MethodInfo _getValueToValidate;
        private static PropertyInfo _validationTypeProp;

        /// <summary>
        /// Assumes Initialize succeeded and that ThisObject derives from BaseCompareValidator,
        /// which declares the reflected Type property. The property value is returned through
        /// ToString.
        /// </summary>
        public string GetTypeValue(ref DataflowContext context)
        {
            var validationType = _validationTypeProp.GetValue(context.ThisObject);
            return validationType.ToString();
        }

        /// <summary>
        /// Returns null in three cases: the ControlToValidate value is null, it is not a non-empty
        /// string, or the validation value for that control is null.
        /// </summary>
        public AspNetValidatorDetails GetValidatedControlDetails(ref DataflowContext context)
        {
            var controlToValidateName = _controlToValidateProp.GetValue(context.ThisObject);

            if (controlToValidateName == null)
            {
                Logger.Trace(() => $"{nameof(_controlToValidateProp)} value is null.");
                return null;
            }

            // The null case was handled above, so this rejects values that are not strings and the
            // empty string "".
            if (!(controlToValidateName is string name && !string.IsNullOrEmpty(name)))
            {
                Logger.Trace(() => $"{nameof(controlToValidateName)} is null.");
                return null;
            }

            // Calls the non-public instance method GetControlValidationValue on the validator,
            // passing the control name as its only argument.
            var valueToValidate = _getValueToValidate.Invoke(context.ThisObject, new object[] { name });

            if (valueToValidate == null)
            {
                Logger.Trace(() => $"{nameof(valueToValidate)} is null.");
                return null;
            }

            return new AspNetValidatorDetails(name, valueToValidate.ToString());
        }

        /// <summary>
        /// Uses double-checked locking. The two unlocked reads give a fast exit after the first
        /// outcome, and the check under the lock stops two threads from both resolving members.
        /// </summary>
        public bool Initialize(ref DataflowContext context)
        {
            if (_initialized)
            {
                return _initialized;
            }
            if (_failedToInitialize)
            {
                return _initialized;
            }

            lock (_initLock)
            {
                if (_initialized)
                {
                    return _initialized;
                }
                

                // All types are resolved from the assembly that defines BaseValidator. A null
                // ThisObject counts as a failure.
                var definingType = context.ThisObject?.GetType();
                // Walks up the base-type chain by full-name string. For example, a RangeValidator
                // goes to BaseCompareValidator and then to BaseValidator. If no ancestor matches,
                // definingType ends as null.
                while (definingType != null && definingType.FullName != "System.Web.UI.WebControls.BaseValidator")
                {
                    definingType = definingType.BaseType;
                }

                var thisObjAssembly = definingType?.Assembly;
                if (thisObjAssembly == null)
                {
                    Logger.Error("Failed to get assembly for RangeValidator ThisObject.GetType()");
                    _failedToInitialize = true;
                    return false;
                }

                // The type is fetched again by name from the defining assembly, and all later
                // lookups go through that assembly.
                var baseValidatorType = thisObjAssembly.GetType("System.Web.UI.WebControls.BaseValidator");
                if (baseValidatorType == null)
                {
                    Logger.Error("Failed to get BaseValidator type from assembly:{0}", thisObjAssembly.FullName);
                    _failedToInitialize = true;
                    return false;
                }

                // If a later step fails, members already assigned stay set, but _initialized
                // remains false, so the getters must not be used.
                _controlToValidateProp = baseValidatorType.GetProperty("ControlToValidate");
                if (_controlToValidateProp == null)
                {
                    Logger.Error("Failed to get ControlToValidate property from System.Web.UI.WebControls.BaseValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                // NonPublic | Instance is needed because GetMethod without flags finds only public
                // members, and GetControlValidationValue is not public.
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                _getValueToValidate = baseValidatorType.GetMethod("GetControlValidationValue", flags);
                if (_getValueToValidate == null)
                {
                    Logger.Error("Failed to get GetControlValidationValue method from System.Web.UI.WebControls.BaseValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                // BaseCompareValidator is required even though GetValidatedControlDetails does not
                // use it. If it is missing, the whole initialization fails.
                var compareType = thisObjAssembly.GetType("System.Web.UI.WebControls.BaseCompareValidator");
                if (compareType == null)
                {
                    Logger.Error("Failed to get BaseCompareValidator type from assembly:{0}", thisObjAssembly.FullName);
                    _failedToInitialize = true;
                    return false;
                }

                _validationTypeProp = compareType.GetProperty("Type");
                if (_validationTypeProp == null)
                {
                    Logger.Error("Failed to get Type property from BaseCompareValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                // This is set last, after all three members are stored, so a reader that sees true
                // also sees the cached members.
                _initialized = true;
            }

            return true;
        }
    }
}
