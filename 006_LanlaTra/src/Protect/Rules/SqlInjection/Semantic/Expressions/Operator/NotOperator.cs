/*
 * Models a unary negation node, shown as "~", that holds one operand and routes later expressions
 * into that operand.
 */
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class NotOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "~";


        public NotOperator()
        {
        }

        public NotOperator(SqlExpression expression)
        {
            AddExpression(expression);
        }


        /// <summary>
        /// With no operand yet, the base class stores the expression. Once one operand is held, a
        /// container operand absorbs the new expression and any other kind drops it.
        /// </summary>
        public override void AddExpression(SqlExpression expression)
        {
            if (Expressions.Count == 1)
            {
                if (Expressions.Single() is ContainerSqlExpression container)
                {
                    container.AddExpression(expression);
                }
                return;
            }

            base.AddExpression(expression);
        }

        /// <summary>
        /// Renders as the symbol followed by Left in parentheses, e.g. ~(a) when Left prints as a.
        /// </summary>
        public override string ToString()
        {
            return $"{OperatorName}({Left})";
        }
    }
}
