using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers
{
    /// <summary>
    /// Produces tags indicating that an input may be attempting to perform a chained statement
    /// </summary>
    public class ChainingSqlTagger : ISqlTagger
    {
        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            // Only a statement after the first can be chained onto the query, so index 0 is never
            // flagged, whatever it contains.
            if (input is StatementConstruct statement && statement.Index > 0)
            {
                yield return new SemanticSqlFinding(SemanticSqlFindingType.Chaining, input.Context);
            }
        }
    }
}
