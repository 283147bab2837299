using DalteNo.Wrappers;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    /* BUG: This function will not work if hosting process (sql server) and CLR runtime are not in the same timezone */
    public class SysDatetimeFunction: FunctionSqlExpression
    {
        /// <summary>
        /// The clock is injected so the current time can be substituted when reducing.
        /// </summary>
        private readonly IClockWrap _clockWrap;

        public override string FunctionName { get; set; } = "SYSDATETIME";
                
        public SysDatetimeFunction(IClockWrap clockWrap)
        {
            _clockWrap = clockWrap;
        }

        /// <summary>
        /// Only the zero-argument form reduces, and it reduces to the local clock time typed as
        /// "datetime2"; any argument count falls through to the base reduction.
        /// </summary>
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // 0 arguments: SYSDATETIME ()
            if ((parameters.Count == 0 ? 0 : 1) == 0)
                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(_clockWrap.Now(), "datetime2");
            
            else
                return base.Reduce(parameters);
        }
    }
}
