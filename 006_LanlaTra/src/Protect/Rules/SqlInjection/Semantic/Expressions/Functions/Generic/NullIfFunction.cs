/*
 * Declares the NULLIF function name only; reduction is left to the base class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class NullIfFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "NULLIF";
    }
}
