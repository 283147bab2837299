/*
 * Turns a callback rule into the data-flow action that runs when that rule fires. Create compares
 * the rule's name with three known names and otherwise falls back to a logging-only default
 * action. The XML serializer action receives the request and assess contexts plus most of the
 * stored dependencies. The MVC and Web API actions get only the configuration and the whole agent
 * context. Each call builds a new action object, so nothing is shared between the actions this
 * factory returns.
 */
using DalteNo.Configurations;
using DalteNo.Policy;
using LanlaTra.Assess.DataFlow.Custom;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Assess.DataFlow.Callbacks
{
    public class CallbackActionFactory
    {
        private readonly IConfiguration config;
        private readonly IAgentContext agentContext;
        private readonly IVulnerabilityExclusionManager exclusionManager;
        private readonly IVulnerabilityReporter vulnerabilityReporter;
        private readonly ISnapshotCreator snapshotCreator;
        private readonly IStackTraceCache stackTraceCache;
        private readonly IVulnerabilityBuilder vulnerabilityBuilder;
        private readonly DefaultTriggerEvaluator triggerEvaluator;
        private readonly ITriggerEventBuilder triggerEventBuilder;

        /// <summary>
        /// Only stores its arguments. Most of them, such as the reporter, the snapshot creator and
        /// the trigger services, are used only when an XML serializer action is built.
        /// </summary>
        public CallbackActionFactory(IConfiguration config, IAgentContext agentContext, IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityReporter vulnerabilityReporter, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache, 
            VulnerabilityBuilder vulnerabilityBuilder, DefaultTriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder)
        {
            this.config = config;
            this.agentContext = agentContext;
            this.exclusionManager = exclusionManager;
            this.vulnerabilityReporter = vulnerabilityReporter;
            this.snapshotCreator = snapshotCreator;
            this.stackTraceCache = stackTraceCache;
            this.vulnerabilityBuilder = vulnerabilityBuilder;
            this.triggerEvaluator = triggerEvaluator;
            this.triggerEventBuilder = triggerEventBuilder;
        }

        public IDataFlowAction Create(CallbackMethodRule callbackRule)
        {
            // The match is exact and case-sensitive. A name that differs in any character falls
            // through to the default action.
            switch (callbackRule.Name)
            {
                // This branch compares against a literal, while the next two use constants from
                // the action classes. A rename must therefore be made here for this case.
                case "XmlSerializerCallbackAction":
                    return new XmlSerializerCallbackAction(agentContext.Request, agentContext.Assess, vulnerabilityReporter, 
                        exclusionManager, config, snapshotCreator, stackTraceCache, 
                        vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder);

                case MvcControllerActionBindingCallbackAction.CallbackRuleName:
                    return new MvcControllerActionBindingCallbackAction(config, agentContext);

                case WebApiInvokeCallbackAction.CallbackRuleName:
                    return new WebApiInvokeCallbackAction(config, agentContext);

                // Any other rule name, including one these three actions could handle under
                // another spelling, gets an action that only logs the call.
                default:
                    return new DefaultNetFrameworkCallbackAction(callbackRule, agentContext.Assess);
            }
        }
    }
}
