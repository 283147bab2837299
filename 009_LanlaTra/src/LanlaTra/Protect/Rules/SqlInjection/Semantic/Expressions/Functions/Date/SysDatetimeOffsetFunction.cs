/*
 * Folds a zero-argument SYSDATETIMEOFFSET() into a datetimeoffset-typed string constant from the
 * injected clock's local time. Calls with arguments go to the base Reduce.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using DalteNo.Wrappers;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

    //https://docs.microsoft.com/en-us/sql/t-sql/functions/sysdatetimeoffset-transact-sql
    public class SysDatetimeOffsetFunction : FunctionSqlExpression
    {
        /// <summary>
        /// The value depends entirely on the IClock given to the constructor.
        /// </summary>
        private readonly IClock _clock;

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        private string _functionName = "SYSDATETIMEOFFSET";

        public SysDatetimeOffsetFunction(IClock clock)
        {
            _clock = clock;
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 0)
            {
                // The same Now value as SYSDATETIME is used. Whether an offset appears in the text
                // depends on how the helper handles the "datetimeoffset" type name.
                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(_clock.Now(), "datetimeoffset");
            }

            return base.Reduce(parameters);
        }
    }
}
