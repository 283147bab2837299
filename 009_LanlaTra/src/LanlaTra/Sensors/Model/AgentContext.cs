using System;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// AgentContext gives access to the request and Assess contexts and controls
    /// whether the app domain is ready for analysis.
    /// </summary>
    public class AgentContext : IAgentContext
    {
        /// <summary>
        /// Used to find the container class only when SetAppDomainReady is called.
        /// </summary>
        private readonly IDelegateHelper _delegateHelper;
        public IRequestContext Request { get; }
        private readonly IAssessContext assessContext;
        public IAssessContext Assess => assessContext;

        /// <summary>
        /// Reflection handle to the static IsAppDomainSetup field of the app domain container class
        /// </summary>
        private FieldInfo _isAppSetupForAnalysis;

        /// <summary>
        /// Determine if the AppDomainContainer is ready to analyze this app
        /// </summary>
        public bool IsAppDomainSetup => _isAppSetupForAnalysis != null && (bool)_isAppSetupForAnalysis.GetValue(null);

        /// <summary>
        /// Constructor for AgentContext
        /// </summary>
        /// <param name="requestContext">General context object used for incoming requests</param>
        /// <param name="assessContext">Context object used for Assess</param>
        /// <param name="delegateHelper">Helper used to find the app domain container class</param>
        public AgentContext(IRequestContext requestContext, IAssessContext assessContext, IDelegateHelper delegateHelper)
        {
            _delegateHelper = delegateHelper;
            Request = requestContext;
            this.assessContext = assessContext;
        }

        /// <summary>
        /// Sets the static flag through reflection and returns true only if the value read back
        /// matches the requested one; returns false on any failure.
        /// </summary>
        public bool SetAppDomainReady(bool enabled)
        {
            try
            {
                var appDomainContainer = _delegateHelper.GetContainerClass();
                var isSetupProp = appDomainContainer.GetField("IsAppDomainSetup", BindingFlags.Public | BindingFlags.Static);
                // The field is cached before the null check, so a missing field also leaves
                // IsAppDomainSetup returning false.
                _isAppSetupForAnalysis = isSetupProp;

                if (_isAppSetupForAnalysis == null)
                {
                    Logging.LogError(
                        "Could not find IsAppDomainSetup field.  This application will not be analyzed.");
                    return false;
                }
                
                // The null target is required because the field is static.
                _isAppSetupForAnalysis.SetValue(null, enabled);
            }
            catch (Exception e)
            {
                // Since this had the potential to fail, we need to make sure analysis is disabled
                // if we can't set the property
                _isAppSetupForAnalysis = null;
                Logging.LogError($"Error setting IsAppDomainSetup field.  This application will not be analyzed. {e}");
                return false;
            }

            // Reading back confirms the write actually took effect instead of assuming it did.
            return IsAppDomainSetup == enabled;
        }
    }
}
