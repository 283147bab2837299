/*
 * Declares an action run against a DataflowContext passed by ref, so changes to it reach the
 * caller.
 */
namespace LanlaTra.Instrumentation
{
    public interface IDataflowAction
    {
        void Execute(ref DataflowContext context);
    }
}
