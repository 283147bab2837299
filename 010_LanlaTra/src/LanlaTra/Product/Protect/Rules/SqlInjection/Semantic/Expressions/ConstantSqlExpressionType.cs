/*
 * Kinds of constant SQL expression, from null and default through variable references to typed
 * literals.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public enum ConstantSqlExpressionType
    {
        Null,
        Default,
        VariableReference,
        String,
        Binary,
        Integer,
        Floating,
        Money
    }
}
