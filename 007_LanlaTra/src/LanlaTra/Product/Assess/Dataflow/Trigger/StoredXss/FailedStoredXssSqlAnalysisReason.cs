/*
 * Reasons a SQL analysis can fail; Unknown is the enum's default value.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public enum FailedStoredXssSqlAnalysisReason
    {
        Unknown,
        DialectUnknown,
        ParsingError,
        ErrorWhileWalking
    }
}
