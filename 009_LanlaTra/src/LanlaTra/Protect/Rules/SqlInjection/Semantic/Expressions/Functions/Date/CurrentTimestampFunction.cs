/*
 * Folds a CURRENT_TIMESTAMP call with no arguments into a string constant holding the injected
 * clock's current time, so later analysis sees a literal instead of a function call. Calls with
 * any arguments go to the base reduction.
 */
using System;
using DalteNo.Wrappers;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class CurrentTimestampFunction : FunctionSqlExpression
    {
        private readonly IClock _clock;
        private string _functionName = "CURRENT_TIMESTAMP";
        
        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        public CurrentTimestampFunction(IClock clock)
        {
            _clock = clock;
        }
        
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 0)
            {
                // Return the current server time with a fixed format
                DateTimeOffset now = _clock.Now();
                return new StringConstantSqlExpression() { Value = now.ToString("yyyy-MM-dd HH:mm:ss.fff") };
            }

            // With one or more arguments no constant is produced, and the base class decides the
            // result.
            return base.Reduce(parameters);
        }
    }
}
