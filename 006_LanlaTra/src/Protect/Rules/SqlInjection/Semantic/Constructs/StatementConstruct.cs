/*
 * Records one SQL statement together with its ordinal position in the query.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    using Models;

    public class StatementConstruct : ISqlConstruct
    {
        public FindingContext Context { get; set; }

        public int Index { get; set; }
    }
}
