/*
 * Inspects one SQL construct and yields zero or more findings for it, so each tagger reports its
 * findings independently of the others.
 */
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers
{
    public interface ISqlTagger
    {
        IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input);
    }
}
