/*
 * Binds the SQL function name ATN2 with no reduction of its own; calls use base handling.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
    public class Atn2Function : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "ATN2";
    }
}
