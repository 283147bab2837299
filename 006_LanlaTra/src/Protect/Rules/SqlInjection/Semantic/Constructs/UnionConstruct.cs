/*
 * Describes a UNION found in SQL as a list of select clauses, each with the tables and columns it
 * names and its FindingContext. The lists are get-only and created empty, so builders add to them
 * instead of replacing them.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    using System.Collections.Generic;
    using Models;

    public class UnionConstruct : ISqlConstruct
    {
        public FindingContext Context { get; set; }

        public IList<UnionSelectClause> SelectClauses { get; } = new List<UnionSelectClause>();
    }

    public class UnionSelectClause
    {
        public FindingContext Context { get; set; }

        public IList<UnionSelectClauseTable> Tables { get; } = new List<UnionSelectClauseTable>();

        public IList<UnionSelectClauseColumn> Columns { get; } = new List<UnionSelectClauseColumn>();
    }

    public class UnionSelectClauseColumn
    {
        public string Name { get; set; }

        public FindingContext Context { get; set; }
    }

    public class UnionSelectClauseTable
    {
        /// <summary>
        /// Holds the table's own name. Schema, Database and Server stay null when the SQL leaves
        /// those qualifiers out.
        /// </summary>
        public string Id { get; set; }

        public string Schema { get; set; }

        public string Database { get; set; }

        public string Server { get; set; }

        public FindingContext Context { get; set; }
    }
}
