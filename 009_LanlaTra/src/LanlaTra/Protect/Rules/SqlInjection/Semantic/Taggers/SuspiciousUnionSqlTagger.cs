using System;
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers
{
    /// <summary>
    /// Flags each table read by any SELECT in a UNION that lives in a system database or schema or
    /// is a global temporary table.
    /// </summary>
    public class SuspiciousUnionSqlTagger : ISqlTagger
    {
        private static readonly HashSet<string> DatabaseSchemaTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Master catalog containing minutia of the underlying server's operating system
            "MASTER",
            
            // Default for new user-defined databases
            "MODEL",
            
            // Default database available to SQL Server Agent scheduler and alerting services
            "MSDB",

            // Session state storage for ASP.NET applications that have been configured to utilize SQL Server for such
            // storage.
            "ASPSTATE"
        };

        /// <summary>
        /// Compared case-insensitively against the schema after one layer of quoting is stripped.
        /// </summary>
        private static readonly HashSet<string> SchemaSchemaTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Often used to alter the database schema in an elevated manner
            "SYS",
            
            // Often used to interrogate database schema information across many targets
            "INFORMATION_SCHEMA"
        };
        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            if (!(input is UnionConstruct union))
            {
                yield break;
            }

            // One finding is yielded per suspicious table, so a UNION touching three system tables
            // produces three findings with the same context.
            for (var unionSclectClauseIndex = 0; unionSclectClauseIndex < union.SelectClauses.Count; ++unionSclectClauseIndex)
            {
                var selectClause = union.SelectClauses[unionSclectClauseIndex];
                for (var tableIndex = 0; tableIndex < selectClause.Tables.Count; ++tableIndex)
                {
                    var table = selectClause.Tables[tableIndex];
                    if (IsNotSuspiciousTable(table))
                    {
                        continue;
                    }
                
                    var sqlFinding = new SemanticSqlFinding
                        {Type = SemanticSqlFindingType.SuspiciousUnion, Contexts = input.Context};
                    yield return sqlFinding;
                }
            }
        }

        private static bool IsNotSuspiciousTable(UnionSelectClauseTable input)
        {
            // A table passes only when none of the three tests match; a null database or schema
            // never matches a set entry.
            return !DatabaseSchemaTargets.Contains(GetCanonicalToken(input.Database))
                   && !SchemaSchemaTargets.Contains(GetCanonicalToken(input.Schema))
                   && !IsTempTable(input);
        }

        private static bool IsTempTable(UnionSelectClauseTable input)
        {
            // Only the "##" prefix is tested, so "##cache" counts and "#cache" does not.
            return input.Id.StartsWith("##");
        }

        /// <summary>
        /// Strips one leading and one trailing character when the token starts with a double quote
        /// or an opening bracket, so "[master]" becomes "master"; null stays null.
        /// </summary>
        private static string GetCanonicalToken(string input)
        {
            var canonicalToken = input;
            while (canonicalToken != null)
            {
                if (!input.StartsWith("\"")
                    && !input.StartsWith("["))
                {
                    return input;
                }
                
                // Assumes the token is at least two characters long; a lone "[" would make the
                // length negative and throw.
                return input.Substring(1, input.Length - 2);
            }

            return null;
        }
    }
}
