/*
 * Represents an EXISTS condition. The first expression added while SearchQuery is null becomes
 * SearchQuery, and every expression still goes to the base.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class ExistsCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "EXISTS";

        public SqlExpression SearchQuery { get; set; }

        public override void AddExpression(SqlExpression expression)
        {
            if (SearchQuery == null)
            {
                SearchQuery = expression;
            }
            base.AddExpression(expression);
        }

    }
}
