using System;
using System.Reflection;
using System.Threading;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Control.AspNet
{
    /// <summary>
    /// Utility class to reflect over the System.Web.UI.WebControls.BaseValidator and 
    /// System.Web.UI.WebControls.BaseCompareValidator assemblies.
    /// </summary>
    ///
    /// <remarks>
    /// The option to directly bind against, and therefore include references to, these assemblies was considered
    /// however due to the number of implementation locations targeting multiple assemblies, the runtime cost of having
    /// multiple types of the same Version/PublicKeyToken (due to the reference) multiple .Net AppDomains was considered to high.
    /// 
    /// As an example, Sitecore initializes a new AppDomain either with every load of a page or for each MVC action.
    /// Therefore it was decided to use reflection instead per use, to determine the framework implementation rather
    /// than creating many assembly bindings.
    /// </remarks>
    public class AspNetValidatorReflector : IAspNetValidatorReflector
    {
        /// <summary>
        /// All state is static, so the reflection happens once per AppDomain no matter how many
        /// reflector instances exist.
        /// </summary>
        private static readonly ILogger Logger    = NLogManager.CreateLogger(nameof(AspNetValidatorReflector));
        private static readonly object  _initLock = new object();

        // these are checked often and even if other threads are busy initializing, we can return quickly
        private static volatile bool _failedToInitialize;
        private static volatile bool _initialized;

        private static PropertyInfo _controlToValidateProp;
        private static MethodInfo   _getValueToValidate;
        private static PropertyInfo _validationTypeProp;

        /// <summary>
        /// Requires a successful Initialize first, since the handles are null before then. It
        /// throws if the Type property returns null.
        /// </summary>
        public string GetTypeValue(ref DataFlowContext context)
        {
            // The enum value is returned through ToString, so callers compare it against its name,
            // for example "String".
            return _validationTypeProp.GetValue(context.ThisObject, null).ToString();
        }

        public AspNetValidatorDetails GetValidatedControlDetails(ref DataFlowContext context)
        {
            // Requires a successful Initialize first.
            var control = _controlToValidateProp.GetValue(context.ThisObject, null);

            if (control == null)
            {
                Logger.Trace(() => "_controlToValidateProp value is null.");
                return null;
            }

            // Only a non-empty string ID can be passed on to GetControlValidationValue. Any other
            // value returns null.
            var controlToValidateName = control as string;

            if (string.IsNullOrEmpty(controlToValidateName))
            {
                Logger.Trace(() => "controlToValidateName is null.");
                return null;
            }

            // GetControlValidationValue is non-public, so it has to be called through reflection
            // with the control ID as its only argument.
            var valueToValidate = _getValueToValidate.Invoke(context.ThisObject, new object[] { controlToValidateName });

            if (valueToValidate == null)
            {
                Logger.Trace(() => "valueToValidate is null.");
                return null;
            }

            return new AspNetValidatorDetails(controlToValidateName, valueToValidate.ToString());
        }

        /// <summary>
        /// Lazy initialization for AspValidator rule. Resolves the AspNet validator reflected members necessary
        /// to implement the rule. Once initialized, it returns immediately.
        ///
        /// Thread-safe lock-only occurs while the rule is initially being resolved.
        ///
        /// Once initialized, this method returns immediately.
        /// </summary>
        public bool Initialize(ref DataFlowContext context)
        {
            // minimal check to see if we've completed initialization
            if (_initialized)
                return _initialized;
        
            // the rule failed initialization in a previous request
            if (_failedToInitialize)
                return _initialized;
        
            // Only the _initialized recheck happens under the lock. A failure flag set by another
            // thread is not rechecked here, so this thread would repeat the reflection and fail
            // again.
            lock (_initLock)
            {
                // a different thread finished initializing the rule
                // while the current thread was waiting for the lock
                if (_initialized)
                    return _initialized;

                // The WebControls types are resolved from the assembly that defines BaseValidator,
                // so no reference to System.Web has to be compiled in.
                var definingType = context.ThisObject?.GetType();
                while (definingType != null && definingType.FullName != "System.Web.UI.WebControls.BaseValidator")
                {
                    definingType = definingType.BaseType;
                }

                var gadgetAssembly = definingType?.Assembly;

                if (gadgetAssembly == null)
                {
                    Logger.Error("Failed to get assembly for RangeValidator ThisObject.GetType()");
                    // Every failure below is permanent for the AppDomain. Later calls return false
                    // straight from the volatile flag without taking the lock.
                    _failedToInitialize = true;
                    return false;
                }

                // validator type
                var baseValidatorType = gadgetAssembly.GetType("System.Web.UI.WebControls.BaseValidator");

                if (baseValidatorType == null)
                {
                    Logger.Error("Failed to get BaseValidator type from assembly:{0}", gadgetAssembly.FullName);
                    _failedToInitialize = true;
                    return false;
                }

                // validator: ControlToValidate
                _controlToValidateProp = baseValidatorType.GetProperty("ControlToValidate");

                if (_controlToValidateProp == null)
                {
                    Logger.Error("Failed to get ControlToValidate property from System.Web.UI.WebControls.BaseValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                // validator: GetControlValidationValue()
                const BindingFlags bindingNotPublicFlags = BindingFlags.NonPublic | BindingFlags.Instance;
                // Searches non-public instance members only. A public method with this name would
                // not be found.
                _getValueToValidate = baseValidatorType.GetMethod("GetControlValidationValue", bindingNotPublicFlags);

                if (_getValueToValidate == null)
                {
                    Logger.Error("Failed to get GetControlValidationValue method from System.Web.UI.WebControls.BaseValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                // compare validator type
                var baseCompareValidatorType = gadgetAssembly.GetType("System.Web.UI.WebControls.BaseCompareValidator");
                if (baseCompareValidatorType == null)
                {
                    Logger.Error("Failed to get BaseCompareValidator type from assembly:{0}", gadgetAssembly.FullName);
                    _failedToInitialize = true;
                    return false;
                }

                // compare validator: Type property
                _validationTypeProp = baseCompareValidatorType.GetProperty("Type");
                if (_validationTypeProp == null)
                {
                    Logger.Error("Failed to get Type property from BaseCompareValidator type");
                    _failedToInitialize = true;
                    return false;
                }

                // Written last, so the unlocked fast path only sees true after all three members
                // have been assigned.
                _initialized = true;
                return true;
            }
        }
    }
}
