/*
 * Uses reflection to set a public static flag named IsAppDomainSetup on a type supplied by the
 * delegate helper, then reports whether the value read back matches the one requested.
 */
using System;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra
{
    public interface IInstrumentationState
    {
        bool SetAppDomainReady(bool enabled);
    }

    public class InstrumentationState : IInstrumentationState
    {
        private readonly IDelegateHelper _delegateHelper;
        /// <summary>
        /// Cached by SetAppDomainReady and cleared when that method fails; IsAppDomainSetup reads
        /// false while it is null.
        /// </summary>
        private FieldInfo _isAppDomainSetupField;

        public InstrumentationState(IDelegateHelper delegateHelper)
        {
            _delegateHelper = delegateHelper;
        }

        private bool IsAppDomainSetup()
        {
            if (_isAppDomainSetupField == null)
            {
                return false;
            }
            // The cast throws if the field is not a bool; inside SetAppDomainReady that lands in
            // its catch and yields false.
            return (bool)_isAppDomainSetupField.GetValue(null);
        }

        public bool SetAppDomainReady(bool enabled)
        {
            try
            {
                Logging.LogDebug($"SetAppDomainReady called setting [enabled]=[{enabled}]");

                var type = _delegateHelper.GetContainerClass();
                // Find our static field IsAppDomainSetup
                _isAppDomainSetupField = type.GetField("IsAppDomainSetup", BindingFlags.Static | BindingFlags.Public);

                if (_isAppDomainSetupField == null)
                {
                    Logging.LogError("Could not find IsAppDomainSetup field.  This application will not be analyzed.");
                    return false;
                }

                // Set the field - SetValue works for Static and Instance
                _isAppDomainSetupField.SetValue(null, enabled);

                return IsAppDomainSetup() == enabled;
            }
            catch (Exception e)
            {
                // Any failure, including a null type from the helper or a value the field cannot
                // hold, clears the cached field and returns false.
                _isAppDomainSetupField = null;
                Logging.LogError($"Error setting IsAppDomainSetup field.  This application will not be analyzed. {e}");
                return false;
            }
        }
    }
}
