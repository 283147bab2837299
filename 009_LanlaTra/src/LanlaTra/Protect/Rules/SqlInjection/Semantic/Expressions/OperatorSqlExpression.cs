/*
 * Base for binary SQL operators holding exactly two operands. AddExpression fills Left then Right
 * while also appending to Expressions, and Reduce computes a value only when both operands reduce
 * to constants, delegating the actual operation to the subclass's Reduce(left, right).
 */
using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public abstract class OperatorSqlExpression : ContainerSqlExpression
    {
        private string _operatorName;
        private SqlExpression _left;
        private SqlExpression _right;
        private string _rightModifier;

        public virtual string OperatorName
        {
            get => _operatorName;
            set => _operatorName = value;
        }

        public virtual SqlExpression Left
        {
            get => _left;
            protected set => _left = value;
        }

        public virtual SqlExpression Right
        {
            get => _right;
            protected set => _right = value;
        }

        public virtual string RightModifier
        {
            get => _rightModifier;
            set => _rightModifier = value;
        }

        public override void AddExpression(SqlExpression expression)
        {
            // The current count picks the slot: the first call sets Left, the second sets Right; a
            // third throws before appending, so Expressions never exceeds two.
            switch (Expressions.Count)
            {
                case 0:
                    Left = expression;
                    break;
                case 1:
                    Right = expression;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(expression),
                        "Expected only two expressions for this operator '" + OperatorName +
                        "', but got more than two.");
            }
            base.AddExpression(expression);
        }

        public override SqlExpression Reduce()
        {
            // A missing operand gives null here, which fails the constant checks below and leads
            // to an unknown result.
            var reducedLeft = Left?.Reduce();
            var reducedRight = Right?.Reduce();

            if (reducedLeft is ConstantSqlExpression && reducedRight is ConstantSqlExpression)
            {
                return Reduce(reducedLeft, reducedRight);
            }

            return new UnknownSqlExpression();
        }

        /// <summary>
        /// Called only with two constants, never with unknown or null operands.
        /// </summary>
        protected abstract SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight);

        public override string ToString()
        {
            return $"{OperatorName}({Left}, {Right})";
        }
    }
}
