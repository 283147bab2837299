/*
 * Holds a named variable reference as a constant: its string value is the name itself, and
 * CloneWithoutContext copies only that name into a new instance.
 */
using System.Collections.Concurrent;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class VariableReferenceConstantSqlExpression : ConstantSqlExpression
    {
        public string ReferenceName { get; set; }
        
        public override string GetStringValue()
            => ReferenceName;

        public override ConstantSqlExpression CloneWithoutContext()
            => new VariableReferenceConstantSqlExpression()
            {
                ReferenceName = this.ReferenceName
            };
    }
}
