/*
 * A table named in a select clause of a UNION: its Id, plus the schema, database and server parts
 * when the name has them, and its FindingContext.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    public class UnionSelectClauseTable
    {
        public string Id { get; set; }

        public string Schema { get; set; }

        public string Database { get; set; }

        public string Server { get; set; }

        public FindingContext Context { get; set; }
    }
}
