/*
 * Categories a semantic SQL finding can be reported under.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    public enum SemanticSqlFindingType
    {
        Chaining,
        SuspiciousUnion,
        DangerousFunction,
        Tautology
    }
}
