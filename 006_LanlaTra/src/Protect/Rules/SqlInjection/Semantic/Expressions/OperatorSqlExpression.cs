/*
 * Models a two-operand SQL operator: the first added child becomes Left and the second becomes
 * Right. Reduction produces a value only when both sides reduce to constants, and the computation
 * itself is left to the subclass.
 */
using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public abstract class OperatorSqlExpression : ContainerSqlExpression
    {
        public virtual string OperatorName { get; set; }
        public virtual SqlExpression Left { get; protected set; }
        public virtual SqlExpression Right { get; protected set; }
        public virtual string RightModifier { get; set; }


        public override void AddExpression(SqlExpression expression)
        {
            // Children are counted before being added, so 0 selects Left and 1 selects Right. A
            // third child throws before it reaches Expressions.
            switch (Expressions.Count)
            {
                case 0: Left = expression; break;
                case 1: Right = expression; break;
                default: throw new ArgumentOutOfRangeException(nameof(expression), "Expected only two expressions for this operator '" + OperatorName + "', but got more than two.");
            }

            base.AddExpression(expression);
        }
        
        public override SqlExpression Reduce()
        {
            var reducedLeft = Left?.Reduce();
            var reducedRight = Right?.Reduce();

            // A missing operand reduces to null, which fails the constant test, so a one-sided
            // operator becomes unknown. This unknown result does not carry this operator's
            // Context.
            if (!(reducedLeft is ConstantSqlExpression) || !(reducedRight is ConstantSqlExpression))
            {
                return new UnknownSqlExpression();
            }

            return Reduce(reducedLeft, reducedRight);
        }

        public override string ToString()
        {
            return $"{OperatorName}({Left}, {Right})";
        }

        protected abstract SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight);
    }
}
