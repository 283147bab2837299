/*
 * Walks a SQL string for the given database type and returns the outcome of the semantic analysis.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
    public interface ISemanticSqlAnalyzer
    {
        SemanticSqlAnalysisOutcome Walk(string input, DatabaseType type);
    }
}
