/*
 * Turns data-flow policy rules into actions. MakeActionFromRule dispatches on the rule's runtime
 * type. A trigger rule named "xxe" becomes an XXE trigger action, and a propagator rule becomes a
 * task-aware propagator action. The XXE path first finds where an XmlReaderSettings value sits in
 * the hooked call and returns null when there is none. Every other rule also yields null, so
 * callers must treat null as meaning no action for that rule. The injected services are stored
 * once and shared by every action this instance creates.
 */
namespace LanlaTra.Owin.DataFlow
{
    using System.Collections.Generic;

    using Assess.Reporting;
    using Common.CommonConfig;
    using Common.Policy;
    using Common.Policy.Dataflow;
    using Microsoft.Owin;
    using Model.EventCapture;
    using Model.Trace;
    using SensorsNetFramework.Sensors.DataFlow;
    using SensorsNetFramework.Sensors.RuleValidator;
    using Utilities;
    using Sensors;
    using Sensors.ActionMap;
    using Sensors.DataFlow;
    using Sensors.DataFlow.Trigger;
    using Sensors.DataFlow.Trigger.Xxe;
    using Sensors.DataFlow.Validation;
    using Sensors.Exclusions;
    using Sensors.Model;
    using Owin.DataFlow.Trigger;
    using Owin.DataFlow.Propagator;

    public class Clr4DataFlowActionCreator : IDataFlowActionCreator
    {
        private readonly LanlaTra.Sensors.SensorsInitState sensorState;
        private readonly IEnumerable<LanlaTra.Sensors.ISensorPlugin> sensorPlugins;
        private readonly LanlaTra.Sensors.Model.IAgentContext agentContext;
        private readonly LanlaTra.Assess.Reporting.IVulnerabilityReporter vulnerabilityReporter;
        private readonly LanlaTra.Sensors.Exclusions.IExclusionManager exclusionManager;
        private readonly DalteNo.CommonConfig.IConfig config;
        private readonly LanlaTra.Utilities.ILoggingExtensions loggingExtensions;
        /// <summary>
        /// Built once in the constructor and used only inside the XXE trigger's lambda, which needs
        /// propagator actions.
        /// </summary>
        private readonly PropagatorActionFactory propagatorActionFactory;
        private readonly LanlaTra.Model.EventCapture.ISnapshotCreator snapshotCreator;
        private readonly LanlaTra.Model.Trace.IStackTraceCache stackTraceCache;

        public Clr4DataFlowActionCreator(
            LanlaTra.Sensors.SensorsInitState sensorState,
            IEnumerable<LanlaTra.Sensors.ISensorPlugin> sensorPlugins,
            LanlaTra.Sensors.Model.IAgentContext agentContext,
            LanlaTra.Assess.Reporting.IVulnerabilityReporter vulnerabilityReporter,
            LanlaTra.Sensors.Exclusions.IExclusionManager exclusionManager,
            DalteNo.CommonConfig.IConfig config,
            LanlaTra.Utilities.ILoggingExtensions loggingExtensions,
            LanlaTra.Model.EventCapture.ISnapshotCreator snapshotCreator,
            LanlaTra.Model.Trace.IStackTraceCache stackTraceCache)

        {
            this.sensorState = sensorState;
            this.sensorPlugins = sensorPlugins;
            this.agentContext = agentContext;
            this.vulnerabilityReporter = vulnerabilityReporter;
            this.exclusionManager = exclusionManager;
            this.config = config;
            this.loggingExtensions = loggingExtensions;
            this.snapshotCreator = snapshotCreator;
            this.stackTraceCache = stackTraceCache;
            // agentContext and sensorState are dereferenced here, so both must be non-null when
            // the creator is constructed.
            this.propagatorActionFactory =
                new PropagatorActionFactory(config, agentContext.Assess, this.sensorState.Application, snapshotCreator, this.stackTraceCache);
        }

        /// <summary>
        /// Returns null for a rule type other than TriggerRule or PropagatorRule. It also returns
        /// null for a trigger rule whose name is not exactly "xxe", since the switch match is
        /// case-sensitive, and for an xxe rule with no XmlReaderSettings to inspect.
        /// </summary>
        public LanlaTra.Sensors.DataFlow.IDataFlowAction MakeActionFromRule(Rule rule)
        {
            switch (rule)
            {
                case TriggerRule triggerRule:
                    switch (triggerRule.Name)
                    {
                        case "xxe":
                            var xxeTargetDtdDetector = GetDtdAllowedDetectorforXmlReaderSettingsParameter(triggerRule);
                            // Without a detector there is no settings object whose DTD options
                            // could be checked, so no action is made for the rule.
                            if (xxeTargetDtdDetector == null)
                            {
                                return null;
                            }

                            // The second argument is passed as null. The XXE check comes from
                            // XxeTriggerEvaluator, which also receives the default rule evaluator
                            // for this rule as its last argument.
                            return new ComposableTriggerAction(
                                triggerRule,
                                null,
                                new XxeTriggerEvaluator(
                                    triggerRule,
                                    xxeTargetDtdDetector,
                                    () =>
                                    {
                                        // The lambda builds a propagator rule from parameter 0 to
                                        // the return value, using the Pass tag command, no
                                        // operation type and the trigger rule's common details.
                                        // The shared factory turns that rule into an action; when
                                        // the lambda runs is decided by the evaluator.
                                        var rule2 = new PropagatorRule(
                                            triggerRule.GetCommonRuleDetails(),
                                            new[]
                                            {
                                                new DataPointer("source", DataPointerType.Parameter, 0),
                                            },
                                            new DataPointer("target", DataPointerType.Return),
                                            TagCommand.Pass,
                                            OperationType.None);

                                        return this.propagatorActionFactory.Create(rule2);
                                    },
                                    new DefaultRuleTriggerEvaluator(triggerRule, this.agentContext.Assess)),
                                new DefaultTriggerEventCreator(triggerRule, this.agentContext.Assess, this.snapshotCreator),
                                this.sensorState,
                                this.sensorPlugins,
                                this.agentContext,
                                this.vulnerabilityReporter,
                                this.exclusionManager,
                                this.config,
                                this.loggingExtensions,
                                this.stackTraceCache);
                    }

                    // Trigger rules with any name other than "xxe" leave the inner switch here and
                    // reach the final null.
                    break;
                case PropagatorRule propagatorRule:
                    return this.CreatePropagatorAction(propagatorRule);
            }

            return null;
        }

        private LanlaTra.Sensors.DataFlow.IDataFlowAction CreatePropagatorAction(DalteNo.Policy.Dataflow.PropagatorRule propagatorRule)
        {
            // These are exact string comparisons against full method signatures, so only these
            // four HttpContent methods get an action. Any difference in spelling or spacing sends
            // the rule to the null return.
            var isStreamReadAsync =
                propagatorRule.MethodSignature == "System.Threading.Tasks.Task<System.IO.Stream> System.Net.Http.HttpContent.ReadAsStreamAsync()";
            var isStringReadAsync =
                propagatorRule.MethodSignature == "System.Threading.Tasks.Task<System.String> System.Net.Http.HttpContent.ReadAsStringAsync()";
            var isByteArrayReadAsync =
                propagatorRule.MethodSignature == "System.Threading.Tasks.Task<System.Byte[]> System.Net.Http.HttpContent.ReadAsByteArrayAsync()";
            var isCopyToAsync =
                propagatorRule.MethodSignature == "System.Threading.Tasks.Task System.Net.Http.HttpContent.CopyToAsync(System.IO.Stream,System.Net.TransportContext)";
            if (isStreamReadAsync || isStringReadAsync || isByteArrayReadAsync || isCopyToAsync)
            {
                return PropagatorTaskAction.CreatePropagatorTaskAction(
                    propagatorRule,
                    this.config,
                    this.agentContext.Assess,
                    this.snapshotCreator);
            }

            return null;
        }

        /// <summary>
        /// Prefers the instance itself when the hooked method is declared on XmlReaderSettings.
        /// Otherwise it points at the first parameter typed XmlReaderSettings: for example,
        /// parameter types [System.IO.Stream, System.Xml.XmlReaderSettings] give a pointer to
        /// parameter 1.
        /// </summary>
        private static IDtdAllowedDetector GetDtdAllowedDetectorforXmlReaderSettingsParameter(Common.Policy.Dataflow.TriggerRule triggerRule)
        {
            if (triggerRule.SigInfo.ClassType == "System.Xml.XmlReaderSettings")
            {
                return new XmlReaderSettingDtdDetector4(new DataPointer("dtd", DataPointerType.Target));
            }

            // A null ParameterTypes makes the lifted comparison false, so the loop is skipped and
            // null is returned.
            if (triggerRule.SigInfo.ParameterTypes?.Length > 0)
            {
                for (var parameterIndex = 0;
                     parameterIndex < triggerRule.SigInfo.ParameterTypes.Length;
                     parameterIndex++)
                {
                    if (triggerRule.SigInfo.ParameterTypes[parameterIndex] == "System.Xml.XmlReaderSettings")
                    {
                        return new XmlReaderSettingDtdDetector4(new DataPointer("dtd", DataPointerType.Parameter, parameterIndex));
                    }
                }
            }

            return null;
        }
    }
}
