/*
 * Lists the kinds of semantic SQL finding: chaining, suspicious union, dangerous function and
 * tautology.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models
{
    public enum SemanticSqlFindingType
    {
        Chaining,
        SuspiciousUnion,
        DangerousFunction,
        Tautology,
    }
}
