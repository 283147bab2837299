/*
 * Folds a CURRENT_TIMESTAMP call with no arguments into a string constant that holds the current
 * time read from the injected clock. A call with any other number of arguments falls back to the
 * base reduction.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using Common.Wrappers;
    using Constants;
    /// <summary>
    /// CURRENT_TIMESTAMP SQL function.
    /// </summary>
    public class CurrentTimestampFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "CURRENT_TIMESTAMP";

        private readonly IClockWrap _clockWrap;

        /// <inheritdoc />
        public CurrentTimestampFunction(IClockWrap clockWrap)
        {
            _clockWrap = clockWrap;
        }

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the bare form is folded. The text uses 24-hour hours and three millisecond
            // digits.
            if (parameters.Count == 0)
            {
                return new StringConstantSqlExpression
                {
                    Value = _clockWrap.Now().ToString("yyyy-MM-dd HH:mm:ss.fff")
                };
            }

            return base.Reduce(parameters);
        }
    }
}
