/*
 * Holds a string literal, plus an optional InferredDataType that names a date or time type for the
 * helper's formats.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class StringConstantSqlExpression : ConstantSqlExpression
    {
        public string Value { get; set; }

        public string InferredDataType { get; set; }

        public override string GetStringValue()
        {
            return Value;
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new StringConstantSqlExpression
            {
                Value = Value
            };
        }
    }
}
