/*
 * Turns a SYSUTCDATETIME call with no arguments into a constant. The constant is built from the
 * current UTC time of the injected clock and labelled "datetime2". A call with any arguments falls
 * back to the base reduction.
 */
using DalteNo.Wrappers;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class SysUtcDateTimeFunction: FunctionSqlExpression
    {
        /// <summary>
        /// Supplies the current time. Tests can inject a fixed clock so that the result can be
        /// predicted.
        /// </summary>
        private readonly IClockWrap _clockWrap;

        public override string FunctionName { get; set; } = "SYSUTCDATETIME";
        
        public SysUtcDateTimeFunction(IClockWrap clockWrap)
        {
            _clockWrap = clockWrap;
        }

        /// <summary>
        /// The check (Count == 0 ? 0 : 1) == 0 holds only when Count is 0.
        /// </summary>
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // 0 arguments: SYSUTCDATETIME ()
            if ((parameters.Count == 0 ? 0 : 1) == 0)
                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(_clockWrap.UtcNow(), "datetime2");
            
            else
                return base.Reduce(parameters);
        }
    }
}
