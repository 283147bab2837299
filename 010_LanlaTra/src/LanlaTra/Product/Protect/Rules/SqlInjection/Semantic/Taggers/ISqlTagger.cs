using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers
{
    /// <summary>
    /// Represents a component the main responsibility of which is to
    /// distinct between safe and unsafe input by evaluating passed <see cref="ISqlConstruct"/>.
    /// </summary>
    public interface ISqlTagger
    {
        /// <summary>
        /// Evaluates passed <param name="input"/> for the particular type of SQLi attack.
        /// </summary>
        /// <param name="input"><see cref="ISqlConstruct"/> that's being evaluated.</param>
        /// <returns>
        /// An enumerable of <see cref="SemanticSqlFinding"/> which denote that the particular input is
        /// an SQLi attack.
        /// </returns>
        IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input);
    }
}
