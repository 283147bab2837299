/*
 * Folds a zero-argument GETDATE() into a datetime-typed string constant taken from the injected
 * clock's local time. Calls with arguments go to the base Reduce.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using DalteNo.Wrappers;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    //https://docs.microsoft.com/en-us/sql/t-sql/functions/getdate-transact-sql
    public class GetDateFunction : FunctionSqlExpression
    {
        /// <summary>
        /// The clock supplies "now", so the folded value depends on whatever IClock implementation
        /// the constructor receives.
        /// </summary>
        private readonly IClock _clock;

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        private string _functionName = "GETDATE";

        public GetDateFunction(IClock clock)
        {
            _clock = clock;
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 0)
            {
                // The time is read at each reduction, so two reductions can give different
                // constants.
                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(_clock.Now(), "datetime");
            }

            return base.Reduce(parameters);
        }
    }
}
