using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class AndCondition : ConditionSqlExpression
    {
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            // Starts at true so that an empty parameter list, or one of all true constants,
            // reduces to true.
            bool? resultCondition = true;

            // optimization by precedence - if at least one is false, then the whole condition is false
            for (var i = 0; i < parameters.Count; i++)
            {
                if (parameters.TryGetReduced<BooleanConstantSqlExpression>(i, out var reducedExp))
                {
                    // short-circuit if false
                    resultCondition = reducedExp.Value ? resultCondition : false;
                    continue;
                }

                // partial reduction - unless a false was already found, the value of the condition
                // now depends on the "unknown" parameter
                resultCondition = resultCondition == true ? null : resultCondition;
            }

            // Null means no false constant was found and at least one operand stayed unreduced.
            if (resultCondition != null)
                return new BooleanConstantSqlExpression { Value = resultCondition.Value };

            return base.Reduce(parameters);
        }

        public override string ConditionName { get; set; } = "AND";
    }
}
