/*
 * Folds a GETDATE call with no arguments into a string constant tagged as datetime, using the
 * local time from an injected IClock.
 */
using DalteNo.Wrappers;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class GetDateFunction : FunctionSqlExpression
    {
        /// <summary>
        /// The clock is read on each reduction, so every folded call reflects the time at that
        /// moment.
        /// </summary>
        private readonly IClock _clock;

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "GETDATE";

        /// <inheritdoc />
        public GetDateFunction(IClock clock)
        {
            _clock = clock;
        }

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Any argument breaks the zero-argument form, so such a call falls back to the base
            // reduction.
            if (parameters.Count == 0)
            {
                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(
                    _clock.Now(),
                    "datetime");
            }

            return base.Reduce(parameters);
        }
    }
}
