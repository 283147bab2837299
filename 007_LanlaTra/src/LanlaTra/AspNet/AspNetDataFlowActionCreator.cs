/*
 * Turns a policy rule into the data flow action to run for it. Callback-method rules get an action
 * built by the injected ASP.NET factory, a null rule gets one shared do-nothing instance, and any
 * other rule type yields null.
 */
using LanlaTra.AspNet.Actions;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.AspNet
{
    public class AspNetDataFlowActionCreator : IDataFlowActionCreator
    {
        private readonly AspNetCallbackActionFactory _callbackActionFactory;
        private readonly DoNothingAction _doNothingAction = new DoNothingAction();

        public AspNetDataFlowActionCreator(AspNetCallbackActionFactory callbackActionFactory)
        {
            _callbackActionFactory = callbackActionFactory;
        }

        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            switch (rule)
            {
                case CallbackMethodRule r:
                    return _callbackActionFactory.Create(r);

                case null:
                    return _doNothingAction;

                default:
                    return null;
            }
        }
    }
}
