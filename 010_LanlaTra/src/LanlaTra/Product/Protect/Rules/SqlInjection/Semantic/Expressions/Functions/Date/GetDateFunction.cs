/*
 * Reduces a GETDATE call with no arguments to a datetime-typed string constant built from the
 * injected clock's Now; calls with arguments go to the base reduction.
 */
using DalteNo.Wrappers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class GetDateFunction : FunctionSqlExpression
    {
        private readonly IClockWrap _clockWrap;

        public override string FunctionName { get; set; } = "GETDATE";

        public GetDateFunction(IClockWrap clockWrap)
        {
            _clockWrap = clockWrap;
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // The time is read from the injected clock on every reduction, not fixed when the
            // object is built.
            return parameters.Count == 0 ? Constants.StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(_clockWrap.Now(), "datetime") : base.Reduce(parameters);
        }
    }
}
