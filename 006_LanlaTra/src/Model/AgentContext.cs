/*
 * Holds the request and assess contexts for the agent and reads or writes a public static boolean
 * named IsAppDomainSetup on a type supplied by the delegate helper, using reflection.
 * SetAppDomainReady locates and caches that field. Until it succeeds, the IsAppDomainSetup
 * property reports false. A failed lookup or write leaves the cache null, so later reads also
 * report false.
 */
using DalteNo.Utilities;
using System;
using System.Reflection;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Model
{
    public class AgentContext : IAgentContext
    {
        private readonly IDelegateHelper _delegateHelper;
        /// <summary>
        /// Cached reflection handle for the static flag. It stays null until SetAppDomainReady
        /// finds the field.
        /// </summary>
        private FieldInfo _isAppDomainSetupField;
        public IRequestContext Request { get; }
        public IAssessContext Assess { get; }

        public bool IsAppDomainSetup
        {
            get
            {
                if (_isAppDomainSetupField == null)
                {
                    return false;
                }
                // The field is static, so GetValue is passed null instead of an instance.
                return (bool)_isAppDomainSetupField.GetValue(null);
            }
        }

        public AgentContext(IRequestContext requestContext, IAssessContext assessContext, IDelegateHelper delegateHelper)
        {
            _delegateHelper = delegateHelper;
            Request = requestContext;
            Assess = assessContext;
        }

        public bool SetAppDomainReady(bool enabled)
        {
            try
            {
                var type = _delegateHelper.GetContainerClass();
                _isAppDomainSetupField = type.GetField("IsAppDomainSetup", BindingFlags.Static | BindingFlags.Public);

                if (_isAppDomainSetupField == null)
                {
                    Logging.LogError("Could not find IsAppDomainSetup field.  This application will not be analyzed.");
                    return false;
                }

                _isAppDomainSetupField.SetValue(null, enabled);
                // Reads the flag back through the property and reports success only if it now
                // equals the requested value.
                return IsAppDomainSetup == enabled;
            }
            catch (Exception e)
            {
                // Dropping the cached field makes the getter report false rather than read a field
                // whose write failed.
                _isAppDomainSetupField = null;
                Logging.LogError($@"Error setting IsAppDomainSetup field.  This application will not be analyzed. {e}");
                return false;
            }
        }
    }
}
