/*
 * Wraps one callback rule so that a hooked method feeds two handlers. The first is an SSRF trigger
 * and the second is a web-service component action, and both are built from the rule's common
 * details through the injected factories. The constructor reads the assess and inventory switches
 * from configuration only once. Because the values are kept in readonly fields, a configuration
 * change does not affect an instance that already exists. Execute passes the same context by
 * reference to the SSRF handler, and then to the web-service handler.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Product.Assess.Controller;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Inventory;
using DalteNo.Configurations;

namespace LanlaTra.Product.Assess.DataFlow.Custom
{
    public class SsrfWebServiceCallbackAction : IDataFlowAction
    {
        /// <summary>
        /// Execute reads this on each call, so the check sees the assess context of whichever
        /// thread runs the callback.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly bool _isAssessEnabled;
        private readonly bool _isInventoryEnabled;
        private readonly IDataFlowAction _ssrfDataFlowAction;
        private readonly IDataFlowAction _webServiceDataFlowAction;

        public const string CallbackRuleName = "SsrfWebServiceCallbackAction";

        public SsrfWebServiceCallbackAction(
            CallbackMethodRule rule, 
            ITriggerActionFactory triggerActionFactory,
            IWebServiceComponentActionFactory webServiceComponentActionFactory,
            IConfiguration config, 
            IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
            _isAssessEnabled = config.GetBoolValue("assess.enable");
            _isInventoryEnabled = config.GetBoolValue("inventory.enable");

            // propagator rules send the parameter index if the target is a parameter.  We need to check if source is null for multiple reasons
            // 1 : rule.source can be null for hasResponse
            // 2 : createDataPointer currently handles indexing for parameters and will error out if index is 0.
            var commonRuleDetails = rule.GetCommonRuleDetails();
            // The SSRF trigger watches a single object, at the rule's target parameter index or at
            // 0 when the rule has no target. It also tracks string builders and passes
            // LimitedChars and CustomEncoded as its allowed tags.
            var ssrfTrigger = new TriggerRule(
                "ssrf",
                commonRuleDetails,
                new StackDenylist(null),
                OperationType.None)
            {
                Parameters = new[]
                {
                    TriggerRule.CreateObjectPattern(
                        "ssrf",
                        index: rule.Target?.ParameterIndex ?? 0,
                        supportStringBuilderTracking: true,
                        allowedTags: new[]
                        {
                            Common.Policy.Dataflow.EventTag.LimitedChars, Common.Policy.Dataflow.EventTag.CustomEncoded
                        }),
                }
            };

            _ssrfDataFlowAction = triggerActionFactory.Create(ssrfTrigger);

            // ComponentWsRule injects a pattern to track webService return values
            var sourcePointer = rule.Sources is null || rule.Sources.Length == 0
                ? DataPointer.Create("source", "P0")
                : rule.Sources[0];

            // When the rule lists no sources, this falls back to a pointer named "source" at P0.
            // Otherwise it uses only the first source and ignores the rest.
            var webserviceRule = new ComponentWsRule(
                "WS Detection",
                commonRuleDetails,
                sourcePointer);

            _webServiceDataFlowAction = webServiceComponentActionFactory.Create(webserviceRule);
        }

        public void Execute(ref DataFlowContext context)
        {
            // The SSRF trigger is skipped on a thread that has no assess context or no trace map.
            if (_isAssessEnabled && _threadDataContainer.ThreadData.AssessContext?.TraceMap != null)
            {
                _ssrfDataFlowAction.Execute(ref context);
            }

            // This check does not depend on the assess check above, so with both switches on, one
            // call runs both actions in this order.
            if (_isInventoryEnabled)
            {
                _webServiceDataFlowAction.Execute(ref context);
            }
        }
    }
}
