namespace LanlaTra.Product.Assess.Reporting
{
    /// <summary>
    /// The per-request reporting throttle the assess context holds; a new one is made for every
    /// request. No caller reads members of it.
    /// </summary>
    public interface IReportingThrottle
    {
    }
}
