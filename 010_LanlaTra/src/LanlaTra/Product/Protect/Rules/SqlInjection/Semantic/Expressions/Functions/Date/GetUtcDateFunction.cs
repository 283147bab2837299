/*
 * Reduces a GETUTCDATE call with no arguments to a datetime-typed string constant built from the
 * injected clock's UtcNow; calls with arguments go to the base reduction.
 */
using DalteNo.Wrappers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class GetUtcDateFunction : FunctionSqlExpression
    {
        private readonly IClockWrap _clockWrap;

        public override string FunctionName { get; set; } = "GETUTCDATE";

        public GetUtcDateFunction(IClockWrap clockWrap)
        {
            _clockWrap = clockWrap;
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // The time is read from the injected clock on every reduction, not fixed when the
            // object is built.
            return parameters.Count == 0 ? Constants.StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(_clockWrap.UtcNow(), "datetime") : base.Reduce(parameters);
        }
    }
}
