/*
 * Represents an EXISTS condition: the first expression added becomes SearchQuery, and every
 * expression, including later ones, still goes to the base list.
 */
using System.Xml.Serialization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class ExistsCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "EXISTS";

        public SqlExpression SearchQuery { get; set; }

        public override void AddExpression(SqlExpression expression)
        {
            if (SearchQuery == null)
                SearchQuery = expression;

            base.AddExpression(expression);
        }
    }
}
