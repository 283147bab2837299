namespace LanlaTra.Product.Assess.Dataflow.Control
{
    public interface IHtmlSanitizer7Reflector
    {
        bool IsSanitizerUsingDefaultConfiguration(object o);
    }
}
