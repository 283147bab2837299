/*
 * Holds a parsed SQL boolean constant, whose only state is Value, so its string form and its
 * clones come from that value alone.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class BooleanConstantSqlExpression : ConstantSqlExpression
    {
        public bool Value { get; set; }

        public override string GetStringValue()
        {
            // bool.ToString yields "True" or "False", capitalised, not the SQL keyword or 1/0.
            return this.Value.ToString();
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new BooleanConstantSqlExpression { Value = Value };
        }
    }
}
