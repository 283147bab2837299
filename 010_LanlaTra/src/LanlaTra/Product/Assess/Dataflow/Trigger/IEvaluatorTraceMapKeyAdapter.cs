namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    public interface IEvaluatorTraceMapKeyAdapter
    {
        object AdaptThis(object thisObject);
        object AdaptParameter(int index, object parameter);
    }
}
