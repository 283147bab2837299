/*
 * Pairs a SQL expression found during semantic analysis with the FindingContext where it was
 * found.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    public class ExpressionConstruct : ISqlConstruct
    {
        public FindingContext Context { get; set; }

        public SqlExpression Expression { get; set; }
    }
}
