/*
 * Yields one DangerousFunction finding for a FunctionConstruct when its name, schema or database
 * matches a risky pattern, or its traits mark a privilege elevation or arbitrary code attempt. Any
 * other construct yields nothing. The three checks are ORed, so either source of evidence is
 * enough on its own.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers
{
    /// <summary>
    /// Produces tags indicating that an input is attempting to use a dangerous function
    /// </summary>
    public class DangerousFunctionSqlTagger : ISqlTagger
    {
        #region Fields

        /// <summary>
        /// The OrdinalIgnoreCase comparer lets "sleep" or "Sleep" match "SLEEP" without
        /// upper-casing the input first.
        /// </summary>
        private readonly HashSet<string> _dangerousFunctionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SLEEP",
            "UNHEX",
            "WAITFOR",
            "KILL",
            "SHUTDOWN",
            "RECONFIGURE"
        };
        #endregion
        #region Functions

        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            if (input is FunctionConstruct construct)
            {
                // The checks short-circuit, and at most one finding is produced even when several
                // of them would match.
                if (PossibleDangerousFunction(construct) ||
                    PossiblePrivilegeEscalation(construct) ||
                    PossibleArbitraryCodeExecution(construct))
                {
                    yield return new SemanticSqlFinding(SemanticSqlFindingType.DangerousFunction, input.Context);
                }
            }
        }

        private bool PossibleDangerousFunction(FunctionConstruct construct)
        {
            // A null FunctionName returns false before the schema and database are checked.
            // Prefixes also ignore case, so "sp_x" matches "SP_".
            return construct.FunctionName != null &&
                (
                    _dangerousFunctionNames.Contains(construct.FunctionName) ||
                
                    construct.FunctionName.StartsWith("SP_", StringComparison.OrdinalIgnoreCase) || 
                
                    construct.FunctionName.StartsWith("XP_", StringComparison.OrdinalIgnoreCase) ||
                
                    (construct.SchemaName?.Equals("SYS", StringComparison.OrdinalIgnoreCase) ?? false) ||//System schema is dangerous
                    (construct.DatabaseName?.Equals("MASTER", StringComparison.OrdinalIgnoreCase) ?? false));//Master database is dangerous
        }

        private static bool PossiblePrivilegeEscalation(FunctionConstruct construct)
        {
            return construct.Traits.Contains(FunctionTrait.ElevationAttempt);
        }

        private static bool PossibleArbitraryCodeExecution(FunctionConstruct construct)
        {
            return construct.Traits.Contains(FunctionTrait.ArbitraryCode);
        }
        #endregion
    }
}
