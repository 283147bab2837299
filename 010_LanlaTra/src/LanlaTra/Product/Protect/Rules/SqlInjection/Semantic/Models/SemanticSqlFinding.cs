namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

/// <param name="Type">
/// Denotes the type of finding.
/// </param>
/// <param name="Context">
/// The context for the finding, used for reporting.
/// </param>
public record SemanticSqlFinding(SemanticSqlFindingType Type, FindingContext Context)
{
}
