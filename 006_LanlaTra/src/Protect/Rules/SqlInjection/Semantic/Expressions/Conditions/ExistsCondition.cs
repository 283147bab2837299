/*
 * Keeps the first added operand as SearchQuery, the subquery EXISTS tests; later operands still
 * reach the base list but do not replace it.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class ExistsCondition : ConditionSqlExpression
    {
        public SqlExpression SearchQuery { get; set; }

        public override void AddExpression(SqlExpression expression)
        {
            if (SearchQuery == null)
                SearchQuery = expression;
            base.AddExpression(expression);
        }

        public override string ConditionName { get; set; } = "EXISTS";
    }
}
