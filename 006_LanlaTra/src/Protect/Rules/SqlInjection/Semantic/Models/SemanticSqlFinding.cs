/*
 * Pairs a finding type with the query text and interval it covers.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    public class SemanticSqlFinding
    {
        public SemanticSqlFindingType Type { get; set; }
        public FindingContext Contexts { get; set; }
    }
}
