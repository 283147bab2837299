/*
 * Folds a SYSDATETIMEOFFSET call with no arguments into a string constant tagged as
 * datetimeoffset, using the local time from an injected IClock.
 */
using DalteNo.Wrappers;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class SysDatetimeOffsetFunction : FunctionSqlExpression
    {
        /// <summary>
        /// The clock is read through Now on each reduction, so every folded call gets the time at
        /// that moment.
        /// </summary>
        private readonly IClock _clock;

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "SYSDATETIMEOFFSET";

        /// <inheritdoc />
        public SysDatetimeOffsetFunction(IClock clock)
        {
            _clock = clock;
        }

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the zero-argument form is folded; any argument sends the call to the base
            // reduction instead.
            if (parameters.Count == 0)
            {
                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(
                    _clock.Now(),
                    "datetimeoffset");
            }

            return base.Reduce(parameters);
        }
    }
}
