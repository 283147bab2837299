/*
 * Reasons a stored-XSS SQL analysis can fail; Unknown is the zero default.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    public enum FailedStoredXssSqlAnalysisReason
    {
        Unknown,
        DialectUnknown,
        ParsingError,
        ErrorWhileWalking
    }
}
