/*
 * Describes one SQL dialect: it names its DatabaseType, parses SQL text into a parse tree with
 * context and creates the semantic listeners for that tree.
 */
using System.Collections.Generic;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects
{
    public interface ISqlSemanticDialect
    {
        DatabaseType DatabaseType { get; }

        ParseTreeWithContext CreateParseTree(string sql);
        IEnumerable<ISemanticSqlListener> CreateListeners();
    }
}
