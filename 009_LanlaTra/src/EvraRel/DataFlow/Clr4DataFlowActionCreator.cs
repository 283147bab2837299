/*
 * Builds data-flow actions for a few special policy rules and returns null for every other rule.
 * Trigger rules named "stored-xss" get persistent XSS actions chosen by their SqlDataReader
 * signature. Trigger rules named "xxe" get a composable trigger action whose evaluator checks the
 * XmlReaderSettings object used by the call. Propagator rules are handled only for four exact
 * HttpContent async read and copy signatures, which go to PropagatorTaskAction. The constructor
 * injects all collaborators once, and every action built here shares them.
 */
using System;
using EvraRel.DataFlow;
using EvraRel.DataFlow.PersistentXSS;
using EvraRel.DataFlow.Propagator;
using EvraRel.DataFlow.Trigger;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.ActionMap;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace EvraRel.DataFlow
{
    public class Clr4DataFlowActionCreator : IDataFlowActionCreator
    {
        private readonly IAgentContext agentContext;
        private readonly IVulnerabilityReporter vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager exclusionManager;

        private readonly IConfig config;

        /// <summary>
        /// Used only inside the xxe branch, to build a propagator action on demand.
        /// </summary>
        private readonly PropagatorActionFactory propagatorActionFactory;

        private readonly ISnapshotCreator snapshotCreator;

        private readonly IStackTraceCache stackTraceCache;

        private readonly IVulnerabilityBuilder vulnerabilityBuilder;

        /// <summary>
        /// Passed into each XxeTriggerEvaluator rather than used directly.
        /// </summary>
        private readonly DefaultTriggerEvaluator defaultTriggerEvaluator;

        // Builds associated trigger events when a rule is triggered
        private readonly ITriggerEventBuilder triggerEventBuilder;

        public Clr4DataFlowActionCreator(IAgentContext agentContext, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IConfig config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache, PropagatorActionFactory propagatorActionFactory, VulnerabilityBuilder vulnerabilityBuilder, DefaultTriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder)
        {
            this.agentContext = agentContext;
            this.vulnerabilityReporter = vulnerabilityReporter;
            this.exclusionManager = exclusionManager;
            this.config = config;
            this.snapshotCreator = snapshotCreator;
            this.stackTraceCache = stackTraceCache;
            this.propagatorActionFactory = propagatorActionFactory;
            this.vulnerabilityBuilder = vulnerabilityBuilder;
            this.defaultTriggerEvaluator = triggerEvaluator;
            this.triggerEventBuilder = triggerEventBuilder;
        }

        /// <summary>
        /// A null result means no custom action applies. That covers any trigger name other than
        /// the two handled ones and any propagator outside the supported signatures.
        /// </summary>
        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            TriggerRule triggerRule = rule as TriggerRule;
            PropagatorRule propagatorRule = rule as PropagatorRule;

            if (null != triggerRule)
            {
                switch (triggerRule.Name)
                {
                    // Use special persistent xss actions for known xss scenarios
                    case "stored-xss":
                        {
                            // A class type of SqlDataReader means the rule hooks a method on the
                            // reader itself, so reads from the reader are the case checked. A rule
                            // on RunExecuteReader instead hooks the call that produces the reader.
                            if (triggerRule.SigInfo.ClassType == "System.Data.SqlClient.SqlDataReader")
                            {
                                return new PersistentXssSelectFromReader(triggerRule, agentContext, snapshotCreator);
                            }
                            else if (triggerRule.SigInfo.ReturnType == "System.Data.SqlClient.SqlDataReader" &&
                                     triggerRule.SigInfo.MethodName == "RunExecuteReader")
                            {
                                return new PersistentXssCreateSqlDataReader(agentContext);
                            }
                            // A stored-xss rule matching neither signature falls out of the switch
                            // to the null return below.
                            break;
                        }
                    case "xxe":
                        {
                            // Null when the rule's signature has no XmlReaderSettings as its class
                            // or any parameter, so no xxe action is made.
                            IDtdAllowedDetector detector = CreateDtdAllowedDetector(triggerRule);
                            if (null != detector)
                            {
                                // Deferred so the propagator is built only if the evaluator
                                // invokes it. It copies taint from parameter 0 to the return value
                                // and keeps the existing tags.
                                Func<IDataFlowAction> applyPropagatorTaskAction =
                                    () =>
                                        {
                                            var xxePropagatorRule =
                                                new PropagatorRule(
                                                    triggerRule.GetCommonRuleDetails(),
                                                    new[] {new DataPointer("source", DataPointerType.Parameter, 0)},
                                                    new DataPointer("target", DataPointerType.Return),
                                                    TagCommand.KEEP,
                                                    OperationType.None);

                                            return this.propagatorActionFactory.Create(xxePropagatorRule);
                                        };

                                ITriggerEvaluator xxeEvaluator = new XxeTriggerEvaluator(triggerRule, detector, applyPropagatorTaskAction, defaultTriggerEvaluator);
                                return new ComposableTriggerAction(
                                                            triggerRule,
                                                            null,
                                                            xxeEvaluator,
                                                            triggerEventBuilder,
                                                            agentContext.Request,
                                                            agentContext.Assess,
                                                            vulnerabilityReporter,
                                                            exclusionManager,
                                                            stackTraceCache,
                                                            vulnerabilityBuilder);
                            }
                            break;
                        }
                }

                // Trigger rules return here and never reach the propagator branch, whatever their
                // name.
                return null;
            }

            if (null != propagatorRule)
            {
                return CreatePropagatorAction(propagatorRule);
            }

            return null;
        }

        /// <summary>
        /// Matches exact, fully written signature strings. For example, ReadAsStringAsync returning
        /// Task&lt;System.String&gt; matches, but any other HttpContent method returns null.
        /// </summary>
        private IDataFlowAction CreatePropagatorAction(PropagatorRule propagatorRule)
        {
            // These creation methods throw/return null if the propagator isn't properly configured
            if ("System.Threading.Tasks.Task<System.IO.Stream> System.Net.Http.HttpContent.ReadAsStreamAsync()" == propagatorRule.MethodSignature ||
                "System.Threading.Tasks.Task<System.String> System.Net.Http.HttpContent.ReadAsStringAsync()" == propagatorRule.MethodSignature ||
                "System.Threading.Tasks.Task<System.Byte[]> System.Net.Http.HttpContent.ReadAsByteArrayAsync()" == propagatorRule.MethodSignature ||
                "System.Threading.Tasks.Task System.Net.Http.HttpContent.CopyToAsync(System.IO.Stream,System.Net.TransportContext)" == propagatorRule.MethodSignature)
                {
                // Can still return null, because the task action also checks the rule's return
                // type and target. For example, a CopyToAsync rule works only if its target is
                // parameter 0.
                return PropagatorTaskAction.CreatePropagatorTaskAction(propagatorRule, config, agentContext.Assess, snapshotCreator);
            }

            return null;
        }

        /// <summary>
        /// The class type is checked first, so a rule on XmlReaderSettings itself reads the
        /// settings from the this-object. Otherwise, the first parameter of that type is used. For
        /// example, parameter types [System.IO.Stream, System.Xml.XmlReaderSettings] give parameter
        /// index 1.
        /// </summary>
        private static IDtdAllowedDetector CreateDtdAllowedDetector(TriggerRule rule)
        {
            // if we have one of these rules that means it creates an XmlReaderSettings object
            if (rule.SigInfo.ClassType == "System.Xml.XmlReaderSettings")
            {
                return new XmlReaderSettingDtdDetector4(new DataPointer("dtd", DataPointerType.ThisObject));
            }
            else if (rule.SigInfo.ParameterTypes != null)
            {
                for (int i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
                {
                    if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
                    {
                        return new XmlReaderSettingDtdDetector4(new DataPointer("dtd", DataPointerType.Parameter, i));
                    }
                }
            }
            return null;
        }
    }
}
