/*
 * Maps a policy rule to the data flow action run when it fires, handing callback method rules to
 * the injected ASP.NET factory.
 */
namespace LanlaTra.AspNet.Instrumentation.Actions
{
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Actions;
    using LanlaTra.Instrumentation.Policy;

    public class AspNetDataFlowActionCreator : IDataFlowActionCreator
    {
        private readonly AspNetCallbackActionFactory _callbackActionFactory;

        public AspNetDataFlowActionCreator(AspNetCallbackActionFactory callbackActionFactory)
        {
            _callbackActionFactory = callbackActionFactory;
        }

        /// <summary>
        /// A null rule gets the shared no-op action, but any other rule that is not a callback
        /// method rule gets null.
        /// </summary>
        public IDataFlowAction MakeActionFromRule(Rule rule) =>
            rule is null
            ? DoNothingAction.Shared
            : rule is CallbackMethodRule callback
            ? _callbackActionFactory.Create(callback)
            : null
            ;
    }

}
