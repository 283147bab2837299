using System;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Sensors.Model
{
    public class AgentContext : IAgentContext
    {
        private readonly IDelegateHelper _delegateHelper;

        public IRequestContext Request { get; }
        public IAssessContext Assess { get; }

        // INFORMATION: on static telrario class
        // We managing this ourselves here to protect against AppDomain creation issues related to static variables in Telrario hitting their defaults
        // on .NET Core, AppDomain for a new application is created in Program.Main, thus eliminating our need to handle that scenario
        // 1) IIS - AppDomain created by the framework
        // 2) .NET Core - AppDomain explicitly created in Program.Main
        // 3) .NET Framework - AppDomain created for a new .exe/process via auto .config file or manual creation in Program.Main
        // 4) .NET Framework - AppDomain creation is Assembly.Load invocations that target a loaded exe/process.
        // MUST always ensure AppDomainSetup is called for initial with `SensorsInitState.SetAppDomainReady` from `EnsureAppDomainSetup` at the appropriate point in reception a new AppDomain:
        // 1) entry of `OnHttpRequestStart`
        // 2) LLPEvent begin
        // All other initializations in a new AppDomain will lead to undefined behavior and/or crashes, thus eliminating the need to check this state

        private FieldInfo _isAppDomainSetupField;
        /// <summary>
        /// Reads the static field in the container class; this stays false until SetAppDomainReady
        /// has found the field in this instance.
        /// </summary>
        public bool IsAppDomainSetup
        {
            get
            {
                if (_isAppDomainSetupField == null)
                {
                    // don't set to false here, that will override the actual value of the static variable in the assembly because
                    // we could be in a loaded AppDomain with a different value
                    return false;
                }

                return (bool) _isAppDomainSetupField.GetValue(null);
            }
        }

        public AgentContext(IRequestContext requestContext, IAssessContext assessContext, IDelegateHelper delegateHelper)
        {
            _delegateHelper = delegateHelper;
            Request = requestContext;
            Assess = assessContext;
        }

        /// <summary>
        /// Gives true only when the field now reads back as enabled; every failure is logged, gives
        /// false and never throws.
        /// </summary>
        public bool SetAppDomainReady(bool enabled)
        {
            try
            {
                var containerClass = _delegateHelper.GetContainerClass();

                _isAppDomainSetupField = containerClass.GetField("IsAppDomainSetup", BindingFlags.Static | BindingFlags.Public);
                if (_isAppDomainSetupField == null)
                {
                    Logging.LogError($"Could not find IsAppDomainSetup field.  This application will not be analyzed.");
                    return false;
                }

                _isAppDomainSetupField.SetValue(null, enabled);

                // set the field but check on every invocation of the member just in case the containerClass.FieldInfo is from a different AppDomain
                return IsAppDomainSetup == enabled;
            }
            catch (Exception e)
            {
                // Clearing the cached field makes IsAppDomainSetup give false after any failure.
                _isAppDomainSetupField = null;
                Logging.LogError($"Error setting IsAppDomainSetup field.  This application will not be analyzed. {e}");
                return false;
            }
        }
    }
}
