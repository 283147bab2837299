namespace LanlaTra.Product.Assess.Reporting
{
    /// <summary>
    /// The throttle a request starts with (see IReportingThrottle).
    /// </summary>
    public class ReportingThrottle : IReportingThrottle
    {
    }
}
