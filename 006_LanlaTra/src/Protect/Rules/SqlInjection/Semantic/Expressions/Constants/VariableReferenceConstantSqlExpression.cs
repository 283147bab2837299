/*
 * Holds a variable reference as a constant whose string value is its name; cloning copies only
 * that name.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class VariableReferenceConstantSqlExpression : ConstantSqlExpression
    {
        public string ReferenceName { get; set; }

        public override string GetStringValue() => this.ReferenceName;

        public override ConstantSqlExpression CloneWithoutContext() => new VariableReferenceConstantSqlExpression
        { ReferenceName = this.ReferenceName };
    }
}
