/*
 * Gives the status of a semantic SQL analysis: Success, or a failure from an unknown dialect, a
 * parse error or an error while walking; Unknown is first, with value 0.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models
{
    public enum SemanticSqlAnalysisStatus
    {
        Unknown,
        Success,
        DialectUnknown,
        ParsingError,
        ErrorWhileWalking,
    }
}
