/*
 * Builds the data-flow action that runs for a callback method rule, choosing the implementation by
 * the rule's Name and wiring it with the services held since construction. The XML serializer
 * action receives the reporting, exclusion, snapshot, stack trace, vulnerability building and
 * trigger services; the MVC and Web API actions get the config and agent context; any other name
 * falls back to the default action, which only logs the call. Each Create call returns a new
 * instance, so state an action caches, such as a route finder, lasts only as long as the caller
 * keeps that instance.
 */
using DalteNo.CommonConfig;
using LanlaTra.Assess.DataFlow.Custom;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using DalteNo.Policy;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Callbacks
{
    public class CallbackActionFactory
    {
        private readonly IConfig config;
        private readonly IAgentContext agentContext;
        private readonly IVulnerabilityExclusionManager exclusionManager;
        private readonly IVulnerabilityReporter vulnerabilityReporter;
        private readonly ISnapshotCreator snapshotCreator;
        private readonly IStackTraceCache stackTraceCache;
        private readonly IVulnerabilityBuilder vulnerabilityBuilder;
        private readonly DefaultTriggerEvaluator triggerEvaluator;
        private readonly ITriggerEventBuilder triggerEventBuilder;

        public CallbackActionFactory(
            IConfig config,
            IAgentContext agentContext,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityReporter vulnerabilityReporter,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            VulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder
            )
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
            // The match is an exact, case-sensitive string comparison; the MVC and Web API names
            // equal the CallbackRuleName constants in those classes, so changing one without the
            // other sends those rules to the default action.
            switch (callbackRule.Name)
            {
                case "XmlSerializerCallbackAction":
                    return new XmlSerializerCallbackAction(
                        agentContext.Request,
                        agentContext.Assess,
                        vulnerabilityReporter,
                        exclusionManager,
                        config,
                        snapshotCreator,
                        stackTraceCache,
                        vulnerabilityBuilder,
                        triggerEvaluator,
                        triggerEventBuilder
                        );
                case "MvcControllerActionBinding":
                    return new MvcControllerActionBindingCallbackAction(
                        callbackRule,
                        config,
                        agentContext
                        );
                case "WebApiInvokeAction":
                    return new WebApiInvokeCallbackAction(
                        config,
                        agentContext
                        );
                default:
                    return new DefaultNetFrameworkCallbackAction(
                        callbackRule,
                        agentContext.Assess
                    );
            }
        }
    }
}
