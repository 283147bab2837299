/*
 * Folds a CURRENT_TIMESTAMP call with no arguments into a string constant holding the injected
 * clock's time to the millisecond; calls with arguments go to the base reduction.
 */
using DalteNo.Wrappers;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class CurrentTimestampFunction : FunctionSqlExpression
    {
        private readonly IClock _clock;

        public CurrentTimestampFunction(IClock clock)
        {
            _clock = clock;
        }

        public override string FunctionName { get; set; }  = "CURRENT_TIMESTAMP";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 0)
            {
                var now = _clock.Now();

                // Same pattern as DATEADD's fallback output format, which DateTimeOffset.TryParse
                // in the date functions can read back.
                return new StringConstantSqlExpression
                            {Value = now.ToString("yyyy-MM-dd HH:mm:ss.fff")};
            }

            return base.Reduce(parameters);
        }
    }
}
