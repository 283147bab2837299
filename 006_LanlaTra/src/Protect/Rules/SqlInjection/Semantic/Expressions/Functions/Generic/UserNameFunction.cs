/*
 * Declares the USER_NAME function name only; reduction is left to the base class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class UserNameFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "USER_NAME";
    }
}
