/*
 * Per-database contract that turns SQL text into an ANTLR parse tree and supplies the listeners
 * that walk it.
 */
using System.Collections.Generic;
using Antlr4.Runtime.Tree;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects
{
    public interface ISqlSemanticDialect
    {
        DatabaseType DatabaseType { get; }

        IParseTree CreateParseTree(string sql);

        IEnumerable<ISemanticSqlListener> CreateListeners();
    }
}
