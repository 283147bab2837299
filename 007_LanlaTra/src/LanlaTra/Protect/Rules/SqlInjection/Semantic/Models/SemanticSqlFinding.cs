namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// Report on finded vuln.
    /// </summary>
    public record SemanticSqlFinding(
        SemanticSqlFindingType Type,
        FindingContext Context);
}
