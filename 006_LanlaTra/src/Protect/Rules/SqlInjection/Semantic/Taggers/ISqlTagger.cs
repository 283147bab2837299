/*
 * Turns one parsed SQL construct into a sequence of semantic findings, which may be empty.
 */
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers
{
    public interface ISqlTagger
    {
        IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input);
    }
}
