/*
 * Runs a dataflow action on a context passed by ref, so the caller sees the action's changes.
 */
namespace LanlaTra.Instrumentation
{
    public interface IDataflowAction
    {
        void Execute(ref DataflowContext context);
    }
}
