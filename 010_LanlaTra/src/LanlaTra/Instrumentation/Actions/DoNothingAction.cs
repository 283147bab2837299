/*
 * A single shared dataflow action whose Execute has no effect; the private constructor makes
 * Shared the only instance.
 */
namespace LanlaTra.Instrumentation.Actions
{
    public sealed class DoNothingAction : IDataflowAction
    {
        public static readonly DoNothingAction Shared = new DoNothingAction();

        public void Execute(ref DataflowContext context)
        {
            // Do nothing
        }

        private DoNothingAction()
        {
            // Do nothing
        }
    }
}
