namespace LanlaTra.Product.Assess.Dataflow.Control
{
    public interface IHtmlSanitizerReflector
    {
        bool IsSanitizerUsingDefaultConfiguration(object o);
    }
}
