/*
 * Names the TRANSLATE function and adds no reduction of its own, so every call takes the base
 * function behaviour.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class TranslateFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "TRANSLATE";
    }
}
