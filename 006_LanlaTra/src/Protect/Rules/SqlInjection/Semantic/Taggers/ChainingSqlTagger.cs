/*
 * Flags each statement construct whose Index is above zero as a chaining finding located at that
 * statement's context; other constructs and the statement at index zero produce nothing.
 */
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers
{
    public class ChainingSqlTagger : ISqlTagger
    {
        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            if (input is StatementConstruct stmt && stmt.Index > 0)
            {
                yield return new SemanticSqlFinding
                {
                    Type = SemanticSqlFindingType.Chaining,
                    Contexts = input.Context
                };
            }
        }
    }
}
