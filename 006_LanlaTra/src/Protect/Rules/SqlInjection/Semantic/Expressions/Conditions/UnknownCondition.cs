/*
 * Stands for an unrecognised condition whose name is wrapped in '?', so "X" shows as "?X?";
 * reducing it always yields an unknown expression.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class UnknownCondition : ConditionSqlExpression
    {
        public sealed override string ConditionName { get; set; } = "UNKNOWN";

        public UnknownCondition() { }
        public UnknownCondition(string condition) => this.ConditionName = "?" + condition + "?";

        public sealed override SqlExpression Reduce() => new UnknownSqlExpression();
    }
}
