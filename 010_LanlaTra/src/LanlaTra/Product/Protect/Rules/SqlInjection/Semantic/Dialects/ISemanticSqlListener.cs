using System.Collections.Generic;
using Antlr4.Runtime.Tree;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects
{
    /// <summary>
    /// Represents an Antlr's <see cref="IParseTreeListener"/> which encompasses SQLi specific semantic knowledge
    /// that maps to the particular database engine (<see cref="DatabaseType"/>).
    /// </summary>
    public interface ISemanticSqlListener: IParseTreeListener
    {
        /// <summary>
        /// Returns aggregated list of <see cref="ISqlConstruct"/> derived from the walk of a particular parse tree.
        /// </summary>
        /// <returns>Enumerable of <see cref="ISqlConstruct"/> instances.</returns>
        IEnumerable<ISqlConstruct> ResolveConstructs();
    }
}
