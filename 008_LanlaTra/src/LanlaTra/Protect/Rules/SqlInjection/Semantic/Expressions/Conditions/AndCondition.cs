/*
 * Folds an AND condition into a boolean constant using three-valued logic. Any operand known to be
 * false makes it false, and all operands known true make it true. An unknown operand with no false
 * one leaves it to the base reduction.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class AndCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "AND";

        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            // Starts true, so an empty operand list reduces to true.
            bool? result = true;
            for (int i = 0; i < parameters.Count; i++)
            {
                // Once false, the result stays false, while an unknown after a true turns it null;
                // [true, x, false] goes true, null, false.
                if (parameters.TryGetReduced<BooleanConstantSqlExpression>(i, out BooleanConstantSqlExpression operand))
                    result = operand.Value ? result : false;
                else
                    result = result.GetValueOrDefault(false) ? (bool?)null : result;
            }

            if (result != null)
                return new BooleanConstantSqlExpression()
                {
                    Value = result.Value
                };

            return base.Reduce(parameters);
        }
    }
}
