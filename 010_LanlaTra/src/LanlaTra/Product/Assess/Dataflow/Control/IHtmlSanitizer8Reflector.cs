namespace LanlaTra.Product.Assess.Dataflow.Control
{
    public interface IHtmlSanitizer8Reflector
    {
        bool IsSanitizerUsingDefaultConfiguration(object o);
    }
}
