/*
 * Turns policy rules into data-flow actions for a few recognized cases and returns null for
 * everything else. MakeActionFromRule dispatches trigger rules by name: stored-xss picks a
 * reader-based action from the hooked class or return type, while xxe builds a DTD detector from
 * the signature and wraps it in an XXE evaluator inside a composable trigger action. Propagator
 * rules go to CreatePropagatorAction, which passes only four HttpContent async read or copy
 * signatures on to PropagatorTaskAction. All dependencies arrive once through the constructor and
 * are shared by every action this instance creates.
 */
using DalteNo.Configurations;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using EvraRel.Assess.DataFlow.PersistentXSS;
using EvraRel.Assess.DataFlow.Propagator;
using EvraRel.Assess.DataFlow.Trigger;
using System;

namespace EvraRel.Assess.DataFlow
{
    /// <summary>
    /// Supporting methods to simplify the creation of IDataFlowActions.
    /// </summary>
    public class Clr4DataFlowActionCreator : IDataFlowActionCreator
    {
        /// <summary>
        /// Collaborators held for the creator's lifetime and handed to the actions it builds; the
        /// request and assess contexts are read from agentContext when each action is created.
        /// </summary>
        private readonly IAgentContext agentContext;
        private readonly IVulnerabilityReporter vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager exclusionManager;
        private readonly IConfiguration config;
        private readonly PropagatorActionFactory propagatorActionFactory;
        private readonly ISnapshotCreator snapshotCreator;
        private readonly IStackTraceCache stackTraceCache;
        private readonly IVulnerabilityBuilder vulnerabilityBuilder;
        private readonly DefaultTriggerEvaluator triggerEvaluator;
        private readonly ITriggerEventBuilder evidenceEventBuilder;

        public Clr4DataFlowActionCreator(IAgentContext agentContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IConfiguration config,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            PropagatorActionFactory propagatorActionFactory,
            VulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder
            )
        {
            this.agentContext = agentContext;
            this.vulnerabilityReporter = vulnerabilityReporter;
            this.exclusionManager = exclusionManager;
            this.config = config;
            this.snapshotCreator = snapshotCreator;
            this.stackTraceCache = stackTraceCache;
            this.propagatorActionFactory = propagatorActionFactory;
            this.vulnerabilityBuilder = vulnerabilityBuilder;
            this.triggerEvaluator = triggerEvaluator;
            this.evidenceEventBuilder = triggerEventBuilder;
        }

        /// <summary>
        /// A null result means no action is built: the rule is neither a trigger nor a propagator
        /// rule, its trigger name is not stored-xss or xxe, or the chosen branch finds no supported
        /// signature.
        /// </summary>
        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            if (rule is TriggerRule triggerRule)
            {
                switch (triggerRule.Name)
                {
                    case "stored-xss":
                        // Checked in order: a hook on SqlDataReader itself wins; otherwise only a
                        // method named RunExecuteReader that returns SqlDataReader qualifies, and
                        // any other stored-xss signature falls through to null.
                        if (triggerRule.SigInfo.ClassType == "System.Data.SqlClient.SqlDataReader")
                        {
                            return new PersistentXssSelectFromReader(triggerRule, this.agentContext, snapshotCreator);
                        }
                        else if (triggerRule.SigInfo.ReturnType == "System.Data.SqlClient.SqlDataReader" &&
                            triggerRule.SigInfo.MethodName == "RunExecuteReader")
                        {
                            return new PersistentXssCreateSqlDataReader(agentContext);
                        }
                        break;
                    case "xxe":
                        // Without an XmlReaderSettings on the hooked method there is nothing to
                        // inspect for DTD handling, so a null detector leaves the xxe rule without
                        // an action.
                        IDtdAllowedDetector dtdDetector = GetDtdAllowedDetector(triggerRule);
                        if (dtdDetector != null)
                        {
                            ITriggerEvaluator evaluator = new XxeTriggerEvaluator(triggerRule, dtdDetector,
                            () =>
                            {
                                // Runs only when the evaluator invokes the delegate; it builds a
                                // rule copying tags from parameter 0 to the return value with
                                // KEEP, reusing the trigger rule's common details.
                                PropagatorRule propagator = new PropagatorRule(
                                    triggerRule.GetCommonRuleDetails()
                                    , new[] { new DataPointer("source", DataPointerType.Parameter, 0) }
                                    , new DataPointer("target", DataPointerType.Return)
                                    , TagCommand.KEEP
                                    , OperationType.None);
                                return propagatorActionFactory.Create(propagator);
                            },triggerEvaluator);
                            // The XXE evaluator takes the place of the default one here; the
                            // default triggerEvaluator is only reached through
                            // XxeTriggerEvaluator.
                            return new ComposableTriggerAction(triggerRule
                                , triggerEvaluator: evaluator
                                , evidenceEventBuilder: evidenceEventBuilder
                                , requestContext: agentContext.Request
                                , assessContext: agentContext.Assess
                                , vulnerabilityReporter: vulnerabilityReporter
                                , exclusionManager: exclusionManager
                                , stackTraceCache: stackTraceCache
                                , vulnerabilityBuilder: vulnerabilityBuilder);
                        }
                        break;
                }
            }
            else if (rule is PropagatorRule propagatorRule)
            {
                return CreatePropagatorAction(propagatorRule);
            }

            return null;
        }

        private IDataFlowAction CreatePropagatorAction(PropagatorRule rule)
        {
            // Matched by exact signature text, so any difference in spacing or type formatting
            // yields no action; for CopyToAsync, PropagatorTaskAction accepts only a rule whose
            // target is parameter 0.
            if (rule.MethodSignature == "System.Threading.Tasks.Task<System.IO.Stream> System.Net.Http.HttpContent.ReadAsStreamAsync()" ||
                rule.MethodSignature == "System.Threading.Tasks.Task<System.String> System.Net.Http.HttpContent.ReadAsStringAsync()" ||
                rule.MethodSignature == "System.Threading.Tasks.Task<System.Byte[]> System.Net.Http.HttpContent.ReadAsByteArrayAsync()" ||
                rule.MethodSignature == "System.Threading.Tasks.Task System.Net.Http.HttpContent.CopyToAsync(System.IO.Stream,System.Net.TransportContext)")
            {
                return PropagatorTaskAction.CreatePropagatorTaskAction(rule, config, this.agentContext.Assess, this.snapshotCreator);
            }

            return null;
        }

        /// <summary>
        /// Prefers the hooked object when the method belongs to XmlReaderSettings; otherwise uses
        /// the first parameter of that type. Example: ParameterTypes of [System.IO.Stream,
        /// System.Xml.XmlReaderSettings] gives a pointer to parameter index 1.
        /// </summary>
        private static IDtdAllowedDetector GetDtdAllowedDetector(TriggerRule rule)
        {
            if (rule.SigInfo.ClassType == "System.Xml.XmlReaderSettings")
            {
                return new XmlReaderSettingDtdDetector4(new DataPointer("dtd", DataPointerType.ThisObject));
            }

            // A null ParameterTypes is handled like a signature with no matching parameter and
            // returns null.
            if (rule.SigInfo.ParameterTypes != null)
            {
                for (var i = 0; i < rule.SigInfo.ParameterTypes.Length; ++i)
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
