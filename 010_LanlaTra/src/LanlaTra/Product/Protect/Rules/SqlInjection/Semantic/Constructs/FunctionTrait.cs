/*
 * Two traits a SQL function construct can carry: arbitrary code or an elevation attempt.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs
{
    public enum FunctionTrait
    {
        ArbitraryCode,
        ElevationAttempt,
    }
}
