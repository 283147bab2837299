namespace LanlaTra.Product.Assess
{
    public interface ITraceMapFactory
    {
        ITraceMap CreateTraceMap();
    }
}
