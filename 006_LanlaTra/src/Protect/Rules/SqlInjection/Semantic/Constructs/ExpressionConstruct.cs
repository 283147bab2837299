/*
 * Holder that pairs a parsed SQL expression with its FindingContext.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    using Expressions;
    using Models;

    public class ExpressionConstruct : ISqlConstruct
    {
        public FindingContext Context { get; set; }

        public SqlExpression Expression { get; set; }
    }
}
