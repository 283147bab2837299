using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class OrCondition : ConditionSqlExpression
    {
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            // Starts at false so that an empty parameter list, or one of all false constants,
            // reduces to false.
            bool? resultCondition = false;

            // optimization by precedence - if at least one is true, then the whole condition is true
            for (var i = 0; i < parameters.Count; i++)
            {
                if (parameters.TryGetReduced<BooleanConstantSqlExpression>(i, out var reducedExp))
                {
                    // short-circuit if true
                    resultCondition = reducedExp.Value ? true : resultCondition;
                    continue;
                }

                // partial reduction - unless a true was already found, the value of the condition
                // now depends on the "unknown" parameter
                resultCondition = resultCondition == true ? resultCondition : null;
            }

            if (resultCondition != null)
                return new BooleanConstantSqlExpression { Value = resultCondition.Value };

            return base.Reduce(parameters);
        }

        public override string ConditionName { get; set; } = "OR";
    }
}
