/*
 * One select clause inside a UNION, holding the tables and columns it names and its
 * FindingContext. Both lists start empty and have no setters, so they can only grow through Add.
 */
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    public class UnionSelectClause
    {
        public IList<UnionSelectClauseTable> Tables { get; } = new List<UnionSelectClauseTable>();

        public IList<UnionSelectClauseColumn> Columns { get; } = new List<UnionSelectClauseColumn>();

        public FindingContext Context { get; set; }
    }
}
