/*
 * Declares the ISNUMERIC function name only; with no Reduce override, calls rely on the base
 * reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class IsNumericFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "ISNUMERIC";
    }
}
