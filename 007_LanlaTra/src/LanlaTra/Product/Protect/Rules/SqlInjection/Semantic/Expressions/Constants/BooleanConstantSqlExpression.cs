/*
 * Holds a SQL boolean constant. Its string form comes from bool.ToString, so true prints as
 * "True", and cloning copies Value but not Context.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class BooleanConstantSqlExpression : ConstantSqlExpression
    {
        public bool Value { get; set; }

        public override string GetStringValue()
        {
            return this.Value.ToString();
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new BooleanConstantSqlExpression {Value = Value};
        }
    }
}
