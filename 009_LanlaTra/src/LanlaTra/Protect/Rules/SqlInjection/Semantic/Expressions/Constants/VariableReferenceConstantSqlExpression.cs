/*
 * Holds a reference to a variable by name. Its string form is the name itself, and the clone
 * copies only that name.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class VariableReferenceConstantSqlExpression : ConstantSqlExpression
    {
        public string ReferenceName { get; set; }

        public override string GetStringValue()
        {
            return ReferenceName;
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new VariableReferenceConstantSqlExpression
            {
                ReferenceName = ReferenceName
            };
        }
    }
}
