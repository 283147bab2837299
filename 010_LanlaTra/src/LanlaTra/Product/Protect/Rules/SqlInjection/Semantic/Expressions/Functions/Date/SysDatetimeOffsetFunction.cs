using DalteNo.Wrappers;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    /* BUG: This function will not work if hosting process (sql server) and CLR runtime are not in the same timezone */
    public class SysDatetimeOffsetFunction: FunctionSqlExpression
    {
        private readonly IClockWrap _clockWrap;

        public override string FunctionName { get; set; } = "SYSDATETIMEOFFSET";
                
        public SysDatetimeOffsetFunction(IClockWrap clockWrap)
        {
            _clockWrap = clockWrap;
        }

        /// <summary>
        /// Only the zero-argument form reduces; the value comes from the local clock's Now(), so no
        /// offset beyond what Now() carries is added, and the result is typed as "datetimeoffset".
        /// </summary>
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // 0 arguments: SYSDATETIMEOFFSET ()
            if ((parameters.Count == 0 ? 0 : 1) == 0)
                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(_clockWrap.Now(), "datetimeoffset");
            
            else
                return base.Reduce(parameters);
        }
    }
}
