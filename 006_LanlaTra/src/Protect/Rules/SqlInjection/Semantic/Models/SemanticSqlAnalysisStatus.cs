/*
 * Result codes for a semantic SQL analysis, from success to dialect, parsing or walking failures.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    public enum SemanticSqlAnalysisStatus
    {
        Unknown,
        Success,
        DialectUnknown,
        ParsingError,
        ErrorWhileWalking
    }
}
