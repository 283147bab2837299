/*
 * Turns an instrumentation policy rule into a dataflow action. A null rule gets the shared
 * DoNothingAction, a CallbackMethodRule goes to AspNetCallbackActionFactory, and any other rule
 * type yields null.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.AspNet.Instrumentation.Actions
{
    /// <summary>
    /// Factory class to create dataflow actions specific to AspNet instrumentation.
    /// </summary>
    public class AspNetDataflowActionCreator : IDataflowActionCreator
    {
        private readonly AspNetCallbackActionFactory _callbackActionFactory;

        /// <summary>
        /// Initializes a new instance of <see cref="AspNetDataflowActionCreator"/>.
        /// </summary>
        public AspNetDataflowActionCreator(AspNetCallbackActionFactory callbackActionFactory)
        {
            _callbackActionFactory = callbackActionFactory;
        }

        /// <inheritdoc/>
        public IDataflowAction MakeActionFromRule(Rule rule)
        {
            IDataflowAction result;
            if (rule == null)
            {
                // A null rule still yields a usable action, unlike an unhandled rule type below.
                result = DoNothingAction.Shared;
            }
            else if (rule is CallbackMethodRule callbackRule)
            {
                // This can still be null when the callback name has no match in the factory.
                result = _callbackActionFactory.Create(callbackRule);
            }
            else
            {
                result = null;
            }

            return result;
        }
    }
}
