/*
 * Method-entry handler that leaves the dataflow context untouched.
 */
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Protect.MethodEventHandlers
{
    public class DoNothingEnter : IMethodEnter
    {
        public void Enter(ref DataflowContext context)
        {
        }
    }
}
