/*
 * A column named in a select clause of a UNION, kept as the column's text with its FindingContext.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    public class UnionSelectClauseColumn
    {
        public string Name { get; set; }

        public FindingContext Context { get; set; }
    }
}
