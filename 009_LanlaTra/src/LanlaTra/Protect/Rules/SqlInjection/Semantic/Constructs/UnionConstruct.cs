/*
 * Records one UNION found in SQL with its FindingContext, plus a select-clause list that is
 * created empty and is only ever added to.
 */
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    public class UnionConstruct : ISqlConstruct
    {
        public IList<UnionSelectClause> SelectClauses { get; } = new List<UnionSelectClause>();

        public FindingContext Context { get; set; }
    }
}
