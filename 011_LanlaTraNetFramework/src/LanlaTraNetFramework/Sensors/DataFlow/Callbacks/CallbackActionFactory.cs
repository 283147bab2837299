/*
 * Maps a callback rule to the data-flow action that runs for it. The constructor only stores the
 * shared agent services, and Create switches on the rule's Name, handing each action just the
 * services it needs. Names with no dedicated case fall through to a default action that only logs
 * the intercepted method. Every call to Create builds a new action object, and the factory keeps
 * no per-rule state of its own.
 */
using System.Collections.Generic;

using DalteNo.CommonConfig;
using DalteNo.Policy;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Exclusions;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;

namespace LanlaTraNetFramework.Sensors.DataFlow.Callbacks
{
    public class CallbackActionFactory
    {
        private readonly IConfig config;

        private readonly IAgentContext agentContext;

        private readonly IExclusionManager exclusionManager;

        private readonly SensorsInitState sensorInitState;

        private readonly IEnumerable<ISensorPlugin> plugins;

        private readonly IVulnerabilityReporter vulnerabilityReporter;

        private readonly ILoggingExtensions loggingExtensions;

        private readonly ISnapshotCreator snapshotCreator;

        private readonly IStackTraceCache stackTraceCache;

        public CallbackActionFactory(
            IConfig config,
            IAgentContext agentContext,
            IExclusionManager exclusionManager,
            SensorsInitState sensorInitState,
            IEnumerable<ISensorPlugin> sensorPlugins,
            IVulnerabilityReporter vulnerabilityReporter,
            ILoggingExtensions loggingExtensions,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache)
        {
            this.config = config;
            this.agentContext = agentContext;
            this.exclusionManager = exclusionManager;
            this.sensorInitState = sensorInitState;
            this.plugins = sensorPlugins;
            this.vulnerabilityReporter = vulnerabilityReporter;
            this.loggingExtensions = loggingExtensions;
            this.snapshotCreator = snapshotCreator;
            this.stackTraceCache = stackTraceCache;
        }

        /// <summary>
        /// Create CallbackAction based on the type<see cref="CallbackMethodRule.Name"/> property.
        /// </summary>
        public IDataFlowAction Create(CallbackMethodRule callbackRule)
        {
            // The match is an ordinal, case-sensitive string comparison, so a name that differs
            // only in case or by a trailing space falls to the default. A null Name also reaches
            // the default, but a null callbackRule throws before the switch.
            switch (callbackRule.Name)
            {
                // Only this action gets the full set of services: plugins, reporter, exclusions,
                // config, logging, snapshot creator and stack trace cache. The Assess context is
                // passed both on its own and inside agentContext.
                case "CustomXmlSerializerCallbackAction":
                    return new CustomXmlSerializerCallbackAction(
                        this.sensorInitState,
                        this.agentContext.Assess,
                        this.plugins,
                        this.agentContext,
                        this.vulnerabilityReporter,
                        this.exclusionManager,
                        this.config,
                        this.loggingExtensions,
                        this.snapshotCreator,
                        this.stackTraceCache);
                // The case label is the action's own constant, so changing the rule name there
                // changes the match here. This is the only dedicated action that also receives the
                // rule itself.
                case MvcControllerActionBindingCallbackAction.CallbackRuleName:
                    return new MvcControllerActionBindingCallbackAction(callbackRule, this.config, this.agentContext);
                case "WebApiInvokeAction":
                    return new WebApiInvokeCallbackAction(this.config, this.agentContext);
                // The fallback for every unmatched name. It receives the rule so it can log
                // against it and read IsScoped.
                default:
                    return new DefaultNetFrameworkCallbackAction(callbackRule, this.agentContext.Assess);
            }
        }
    }
}
