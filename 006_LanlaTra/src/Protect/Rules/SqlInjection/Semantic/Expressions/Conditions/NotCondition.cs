/*
 * Represents NOT over a single operand, and negates that operand when it reduces to a boolean
 * constant. The first added expression becomes Expression. Later additions are passed into that
 * operand when it is a container, and are dropped otherwise. Context reads and writes go through
 * the inner operand once one exists.
 */
using System;
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class NotCondition : ConditionSqlExpression
    {
        public SqlExpression Expression { get; set; }

        public override FindingContext Context
        {
            // With no operand yet, the getter returns the default context and the setter does
            // nothing.
            get => Expressions.Count == 1 ? Expression.Context : default(FindingContext);
            set
            {
                if (Expressions.Count == 1)
                    Expression.Context = value;
            }
        }

        public override string ConditionName { get; set; } = "NOT";

        public NotCondition() { }
        public NotCondition(SqlExpression expression) => this.AddExpression(expression);

        public sealed override void AddExpression(SqlExpression expression)
        {
            if (Expressions.Count == 1)
            {
                if (Expressions.Single() is ContainerSqlExpression expr)
                    expr.AddExpression(expression);
            }
            else
            {
                Expression = expression;
                base.AddExpression(expression);
            }
        }

        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            // NOT TRUE folds to FALSE and NOT FALSE to TRUE; anything else goes to the base
            // reduction.
            if (parameters.Count == 1 && parameters.TryGetReduced(0, out BooleanConstantSqlExpression expr))
                return new BooleanConstantSqlExpression {Value = !expr.Value};

            return base.Reduce(parameters);
        }
    }
}
