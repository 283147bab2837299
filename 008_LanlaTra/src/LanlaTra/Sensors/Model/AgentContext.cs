using System;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Events;
using LanlaTra.Protect;
using LanlaTra.Sensors.ServerInstrumentation;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// Holds the request and assess contexts and reports whether the container class's static
    /// IsAppDomainSetup flag is set.
    /// </summary>
    public class AgentContext : IAgentContext
    {
        public IRequestContext Request => requestContext;
        public IAssessContext Assess => assessContext;

        public bool IsAppDomainSetup
        {
            get
            {
                // The field is only resolved in SetAppDomainReady, so before that call, or after
                // it failed, this reads as not set up.
                if (IsAppDomainSetupField == null)
                {
                    return false;
                }

                // The field is static, so the target object is null; the cast assumes the field is
                // declared as bool.
                return (bool)IsAppDomainSetupField.GetValue(null);
            }
        }

        private readonly IDelegateHelper delegateHelper;
        private readonly IRequestContext requestContext;
        private readonly IAssessContext assessContext;
        private FieldInfo IsAppDomainSetupField;

        public AgentContext(IRequestContext requestContext, IAssessContext assessContext,
            IDelegateHelper delegateHelper)
        {
            this.delegateHelper = delegateHelper;
            this.requestContext = requestContext;
            this.assessContext = assessContext;
        }

        /// <summary>
        /// Update the IsAppDomainSetup field in the container class as the agent completes its setup.
        /// This will notify the server instrumentation that the agent is ready to intercept.
        /// 
        /// Simply calling this method with false would reset the agent to a state where
        /// the instrumentation will not intercept anything.
        /// </summary>
        public bool SetAppDomainReady(bool enabled)
        {
            try
            {
                Type type = delegateHelper.GetContainerClass();
                // Looked up again on every call rather than cached across calls, so a changed
                // container class is picked up.
                IsAppDomainSetupField = type.GetField("IsAppDomainSetup", BindingFlags.Static | BindingFlags.Public);
                if (IsAppDomainSetupField == null)
                {
                    Logging.LogError(
                        "Could not find IsAppDomainSetup field.  This application will not be analyzed.");
                    return false;
                }

                IsAppDomainSetupField.SetValue(null, enabled);
                // Reads the flag back through the property so true is returned only when the
                // stored value matches the request.
                return IsAppDomainSetup == enabled;
            }
            catch (Exception e)
            {
                // Cleared so IsAppDomainSetup reports false rather than reading a field that may
                // be in an unknown state.
                IsAppDomainSetupField = null;
                Logging.LogError(
                    $"Error setting IsAppDomainSetup field.  This application will not be analyzed. {e}");
                return false;
            }
        }
    }
}
