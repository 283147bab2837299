namespace LanlaTra.Product.Assess.RouteCoverage
{
    /// <summary>
    /// A route discovery that the startup runs once on the thread pool.
    /// </summary>
    public interface IDiscoverRoutesTask
    {
        void Init();
    }
}
