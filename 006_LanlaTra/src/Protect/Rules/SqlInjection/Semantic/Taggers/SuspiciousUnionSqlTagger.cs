using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers
{
    /// <summary>
    /// Flags a union whose select clauses read a well-known system database or schema, or a global
    /// temporary table.
    /// </summary>
    public class SuspiciousUnionSqlTagger : ISqlTagger
    {
        static readonly HashSet<String> WellKnownDatabases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // from https://docs.microsoft.com/en-us/sql/sql-server/install/system-databases?view=sql-server-2017

            // System database that records all of the system-level information for a SQL Server instance.
            "MASTER",

            // Template database from which all user databases are built.
            "MODEL",

            // System database used by SQL Server Agent.
            "MSDB",

            // Session state and temporary object tables.
            "ASPSTATE"
        };

        static readonly HashSet<String> WellKnownSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // undocumented but still potentially harmful
            "SYS",

            // well known system databases present in all user databases
            "INFORMATION_SCHEMA"
        };

        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            if (input is UnionConstruct clause)
            {
                // One finding is yielded per matching table, so a union touching several such
                // tables produces several findings sharing the same context.
                for (var i = 0; i < clause.SelectClauses.Count; i++)
                {
                    var selectClause = clause.SelectClauses[i];

                    for (var j = 0; j < selectClause.Tables.Count; j++)
                    {
                        UnionSelectClauseTable table = selectClause.Tables[j];

                        // Both checks run on every table; either one alone is enough to flag it.
                        if (IsAgainstWellKnownTables(table) || IsAgainstAGlobalTemporaryTable(table))
                        {
                            yield return new SemanticSqlFinding
                            {
                                Type = SemanticSqlFindingType.SuspiciousUnion,
                                Contexts = input.Context
                            };
                        }
                    }
                }
            }
        }

        static Boolean IsAgainstWellKnownTables(UnionSelectClauseTable table)
        {
            // Identifiers are unquoted before lookup so that [master] and "master" match the same
            // entry as MASTER.
            var database = NormalizeId(table.Database);
            var schema = NormalizeId(table.Schema);

            return WellKnownDatabases.Contains(database) || WellKnownSchemas.Contains(schema);
        }

        /// <summary>
        /// Only the table id is checked, not the normalized form, so a quoted or bracketed "##"
        /// name does not match here.
        /// </summary>
        static Boolean IsAgainstAGlobalTemporaryTable(UnionSelectClauseTable table)
        {
            // "Global temporary tables start with a pair of number signs (##)..."
            // https://docs.microsoft.com/en-us/sql/relational-databases/tables/tables#Temp
            return table.Id.StartsWith("##");
        }

        /// <summary>
        /// Strips exactly one leading and one trailing character when the id starts with a double
        /// quote or bracket, e.g. "[sys]" becomes "sys"; null passes through and matches no entry.
        /// </summary>
        static String NormalizeId(String id)
        {
            // Remove Quotes, Brackets, etc.
            if (id == null)
            {
                return null;
            }
            else if (id.StartsWith("\"") || id.StartsWith("["))
            {
                return id.Substring(1, id.Length - 2);
            }

            return id;
        }
    }
}
