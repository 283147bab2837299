/*
 * Flags SQL function calls as dangerous. A construct that is not a FunctionConstruct yields
 * nothing. A function yields one DangerousFunction finding, carrying the construct's context, when
 * its name, schema or database matches a fixed deny list, or when its traits mark an elevation
 * attempt or arbitrary code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers
{
    public class DangerousFunctionSqlTagger : ISqlTagger
    {
        /// <summary>
        /// Matching ignores case, so "sleep" and "Sleep" both hit this set.
        /// </summary>
        private readonly HashSet<string> m_dangerousFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SLEEP",
            "UNHEX",
            "WAITFOR",
            "KILL",
            "SHUTDOWN",
            "RECONFIGURE"
        };
        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            // The three checks short-circuit in order, so a function that matches several of them
            // still produces only one finding.
            if (!(input is FunctionConstruct function)
                || !(IsDangerousFunction(function)
                     || IsElevationAttempt(function)
                     || IsArbitraryCode(function)))
            {
                yield break;
            }

            var sqlFinding = new SemanticSqlFinding
                {Type = SemanticSqlFindingType.DangerousFunction, Contexts = input.Context};
            yield return sqlFinding;

        }

        private bool IsDangerousFunction(FunctionConstruct input)
        {
            // Schema and database may be null. The ?? false makes a missing qualifier count as no
            // match, so SYS.f is flagged while an unqualified f is not.
            return m_dangerousFunctions.Contains(input.FunctionName)
                   || input.FunctionName.StartsWith("SP_", StringComparison.OrdinalIgnoreCase)
                   || input.FunctionName.StartsWith("XP_", StringComparison.OrdinalIgnoreCase)
                   || (input.SchemaName?.Equals("SYS", StringComparison.OrdinalIgnoreCase) ?? false)
                   || (input.DatabaseName?.Equals("MASTER", StringComparison.OrdinalIgnoreCase) ?? false);
        }
        
        private static bool IsElevationAttempt(FunctionConstruct input)
        {
            return input.Traits.Contains(FunctionTrait.ElevationAttempt);
        }

        private static bool IsArbitraryCode(FunctionConstruct input)
        {
            return input.Traits.Contains(FunctionTrait.ArbitraryCode);
        }
    }
}
