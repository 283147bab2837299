/*
 * Reduces CURRENT_TIMESTAMP with no arguments to a string constant holding the injected clock's
 * current time, in the format "yyyy-MM-dd HH:mm:ss.fff". Any call with arguments goes to the base
 * class.
 */
using DalteNo.Wrappers;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    /// <summary>
    /// More info at https://docs.microsoft.com/en-us/sql/t-sql/functions/current-timestamp-transact-sql.
    /// </summary>
    public class CurrentTimestampFunction : FunctionSqlExpression
    {
        private readonly IClockWrap _clockWrap;

        public CurrentTimestampFunction(IClockWrap clockWrap)
        {
            _clockWrap = clockWrap;
        }

        public override string FunctionName { get; set; } = "CURRENT_TIMESTAMP";

        /// <summary>
        /// The clock is read on each reduction, so two reductions can yield different strings.
        /// </summary>
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 0)
            {
                var dateTime = _clockWrap.Now();
                return new StringConstantSqlExpression { Value = dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") };
            }

            return base.Reduce(parameters);
        }
    }
}
