/*
 * Dataflow-style callback that receives a task object and returns an object.
 */
namespace LanlaTra.Instrumentation.Delegates
{
    public delegate object WrappedDataflowDelegate(
        string ruleId,
        object taskObject,
        object thisObject,
        object[] paramArray,
        object metadata);
}
