using DalteNo.Utilities;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers
{
    /// <summary>
    /// This tagger observes instances of query chaining i.e. multiple
    /// <see cref="StatementConstruct"/> instances within the supplied <see cref="ISqlConstruct"/>.
    /// </summary>
    public class ChainingSqlTagger : ISqlTagger
    {
        /// <inheritdoc/>
        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            // A statement at Index 0 is the first one in the query, and any later statement means
            // the query chains statements. Other construct types yield no finding.
            if (input is StatementConstruct statementConstruct && statementConstruct.Index > 0)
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
