/*
 * Flags a parsed function call as dangerous when its name, name prefix, schema or database matches
 * a risky pattern, or when its traits mark an elevation or arbitrary-code attempt. Tag yields at
 * most one finding per input, and none for inputs that are not FunctionConstructs.
 */
using Antlr4.Runtime.Misc;
using System;
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers
{
    public class DangerousFunctionSqlTagger : ISqlTagger
    {
        readonly HashSet<String> _dangerousFunctionNames;

        public DangerousFunctionSqlTagger()
        {
            // The case-insensitive comparer makes sleep, Sleep and SLEEP all match.
            _dangerousFunctionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                // sleep
                "SLEEP",

                // hex2bin
                "UNHEX",

                // T-SQL
                "WAITFOR", "KILL", "SHUTDOWN", "RECONFIGURE"
            };
        }

        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            // The checks run lazily, when the result is enumerated, and stop at the first one that
            // holds.
            if (input is FunctionConstruct construct &&
                (PossibleDangerousFunction(construct) ||
                 PossiblePrivilegeEscalation(construct) ||
                 PossibleArbitraryCodeExecution(construct)))
            {
                yield return new SemanticSqlFinding
                {
                    Type = SemanticSqlFindingType.DangerousFunction,
                    Contexts = input.Context
                };
            }
        }

        bool PossibleDangerousFunction(FunctionConstruct construct)
        {
            // The prefix checks ignore case, so sp_anything or Xp_Anything matches. A null schema
            // or database name counts as no match through the ?. and == true pattern.
            return _dangerousFunctionNames.Contains(construct.FunctionName) ||

                    // extended stored procedures start with xp_ or sp_
                    construct.FunctionName.StartsWith("SP_", StringComparison.OrdinalIgnoreCase) ||
                    construct.FunctionName.StartsWith("XP_", StringComparison.OrdinalIgnoreCase) ||

                    // undocumented but still potentially harmful
                    construct.SchemaName?.Equals("SYS", StringComparison.OrdinalIgnoreCase) == true ||
                    construct.DatabaseName?.Equals("MASTER", StringComparison.OrdinalIgnoreCase) == true;
        }

        static bool PossiblePrivilegeEscalation(FunctionConstruct construct)
        {
            return construct.Traits.Contains(FunctionTrait.ElevationAttempt);
        }

        static bool PossibleArbitraryCodeExecution(FunctionConstruct construct)
        {
            return construct.Traits.Contains(FunctionTrait.ArbitraryCode);
        }
    }
}
