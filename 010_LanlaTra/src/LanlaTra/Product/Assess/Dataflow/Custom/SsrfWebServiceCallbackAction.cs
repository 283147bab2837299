/*
 * Adapts one callback method rule into two dataflow actions: an SSRF trigger used by assess and a
 * web-service component detector used by inventory. The constructor builds both child actions once
 * through the injected factories. Execute then passes the same DataflowContext by reference to
 * whichever actions are enabled, SSRF first, so any change the SSRF action makes to the context is
 * seen by the web-service action.
 */
using DalteNo.Configurations;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Inventory;
using ObjectPattern = LanlaTra.Instrumentation.Policy.Dataflow.ObjectPattern;
using OperationType = LanlaTra.Instrumentation.Policy.Dataflow.OperationType;


namespace LanlaTra.Product.Assess.Dataflow.Custom
{
    public class SsrfWebServiceCallbackAction : IDataflowAction
    {
        /// <summary>
        /// Gives access to per-thread data; Execute reads the current assess context from it to
        /// decide whether a trace map exists.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly bool _isAssessEnabled;
        private readonly IDataflowAction _ssrfDataflowAction;
        private readonly IDataflowAction _webServiceDataflowAction;
        private readonly bool _isInventoryEnabled;

        public const string CallbackRuleName = nameof(SsrfWebServiceCallbackAction);
        public SsrfWebServiceCallbackAction(CallbackMethodRule rule, ITriggerActionFactory triggerActionFactory,
            IWebServiceComponentActionFactory webServiceComponentActionFactory, IConfiguration config, IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;

            // Both flags are read once here and held in readonly fields, so later configuration
            // changes do not affect Execute.
            _isAssessEnabled = config.GetBoolValue("assess.enable");
            _isInventoryEnabled = config.GetBoolValue("inventory.enable");

            var commonRuleDetails = rule.GetCommonRuleDetails();

            var ssrfHeuristicRule = new TriggerRule("ssrf", commonRuleDetails, new StackDenylist(),
                OperationType.None);
            // A single parameter pattern that watches the argument at the target's ParameterIndex,
            // falling back to 0 when the rule has no target, and carries the LimitedChars and
            // CustomEncoded tags.
            ssrfHeuristicRule.Parameters = new ObjectPattern[]
            {
                TriggerRule.CreateObjectPattern("ssrf", rule?.Target?.ParameterIndex ?? 0, true,
                    new EventTag[] {EventTag.LimitedChars, EventTag.CustomEncoded}, null)
            };

            TriggerRule actionTriggerRule = ssrfHeuristicRule;
            _ssrfDataflowAction = triggerActionFactory.Create(actionTriggerRule);

            // Uses the first declared source as the web-service signature; when Sources is null or
            // empty, a default pointer to P0 is used instead.
            var webServiceSignature = rule.Sources?.Length > 0
                ? rule.Sources[0]
                : DataPointer.Create("source", "P0");

            var webServiceRuleFinder = new ComponentWsRule("WS Detection", commonRuleDetails, webServiceSignature);

            _webServiceDataflowAction =
                webServiceComponentActionFactory.Create(webServiceRuleFinder);
        }

        public void Execute(ref DataflowContext context)
        {
            if (_isAssessEnabled)
            {
                var trace = _threadDataContainer.ThreadData.AssessContext;
                var traceMap = trace?.TraceMap;
                // SSRF checking is skipped when the thread has no assess context or that context
                // has no trace map.
                if (traceMap != null)
                    _ssrfDataflowAction.Execute(ref context);
            }

            if (_isInventoryEnabled)
                _webServiceDataflowAction.Execute(ref context);
        }
    }
}
