using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers
{
    /// <summary>
    /// Produces tags indicating that an input may be attempting to retrieve data from
    /// an unexpected location through use of a union
    /// </summary>
    public class SuspiciousUnionSqlTagger : ISqlTagger
    {
        #region Fields

        private static readonly HashSet<string> WellKnownDatabases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MASTER",
            "MODEL",
            "MSDB",
            "ASPSTATE"
        };

        private static readonly HashSet<string> WellKnownSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SYS",
            "INFORMATION_SCHEMA"
        };
        #endregion
        #region Functions

        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            if (input is UnionConstruct union)
            {
                foreach (var clause in union.SelectClauses)
                {
                    foreach (var table in clause.Tables)
                    {
                        // One finding is yielded per matching table, so a union over two system
                        // tables produces two findings for the same context.
                        if (IsAgainstWellKnownTables(table) || IsAgainstAGlobalTemporaryTable(table))
                        {
                            yield return new SemanticSqlFinding(SemanticSqlFindingType.SuspiciousUnion, input.Context);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether the table belongs to a well known system database or schema.
        /// This rule assumes reconnaissance attacks target well known tables, and that
        /// well known tables are uncommon in benign applications.
        /// </summary>
        private static bool IsAgainstWellKnownTables(UnionSelectClauseTable table)
        {
            var database = NormalizeId(table.Database);
            var schema = NormalizeId(table.Schema);

            // Comparison runs after unquoting, so "[master]" and "\"SYS\"" match like master and
            // SYS; a null name matches neither set.
            return WellKnownDatabases.Contains(database) || WellKnownSchemas.Contains(schema);
        }

        private static bool IsAgainstAGlobalTemporaryTable(UnionSelectClauseTable table)
        {
            // Only the table name is tested and without unquoting, so "[##tmp]" does not match;
            // "##" marks a global temporary table, while a single "#" local one is not flagged.
            return table.Id.StartsWith("##");
        }

        private static string NormalizeId(string id)
        {
            if (id == null)
            {
                // Null is passed through so an unqualified table simply fails both set lookups.
                return null;
            }

            //Sql supports both standard and bracket quoting
            if (id.StartsWith("\"") || id.StartsWith("["))
            {
                // Strips exactly one leading and one trailing character, so "[sys]" becomes "sys";
                // the closing quote is assumed and not checked.
                return id.Substring(1, id.Length - 2);
            }

            return id;
        }
        #endregion
    }
}
