/*
 * Exposes the request and assess contexts, and sets a public static bool field named
 * IsAppDomainSetup on a class that the delegate helper supplies. SetAppDomainReady finds that
 * field by reflection, caches its FieldInfo and writes the value. The IsAppDomainSetup property
 * then reads the value back, and it reports false until the field has been found.
 */
using System;
using System.Reflection;

using DalteNo.Logs;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Sensors.Model
{
    public class AgentContext : IAgentContext
    {
        private readonly IDelegateHelper _delegateHelper;
        private readonly IRequestContext _requestContext;
        private readonly IAssessContext _assessContext;
        private FieldInfo _isAppDomainSetup;

        public IRequestContext Request => _requestContext;

        public IAssessContext Assess => _assessContext;

        public bool IsAppDomainSetup => _isAppDomainSetup != null && (bool)_isAppDomainSetup.GetValue(null);

        public AgentContext(IRequestContext requestContext, IAssessContext assessContext, IDelegateHelper delegateHelper)
        {
            _delegateHelper = delegateHelper;
            _requestContext = requestContext;
            _assessContext = assessContext;
        }


        public bool SetAppDomainReady(bool enabled)
        {
            try
            {
                var containerClass = _delegateHelper.GetContainerClass();
                _isAppDomainSetup = containerClass.GetField("IsAppDomainSetup", BindingFlags.Static | BindingFlags.Public);
                if (_isAppDomainSetup == null)
                {
                    Logging.LogError("Could not find IsAppDomainSetup field.  This application will not be analyzed.");
                    return false;
                }

                _isAppDomainSetup.SetValue(null, enabled);
            }
            catch (Exception e)
            {
                // Dropping the cached field makes IsAppDomainSetup report false after any failure.
                _isAppDomainSetup = null;
                Logging.LogError($"Error setting IsAppDomainSetup field.  This application will not be analyzed. {e}");
                return false;
            }
            // Reads the value back, so true means the field now equals enabled; for example,
            // enabled false succeeds when the field reads false.
            return IsAppDomainSetup == enabled;
        }
    }
}
