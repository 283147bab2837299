/*
 * Extends the ANTLR parse-tree listener so that the same object also hands out the SQL constructs
 * it resolves, through ResolveConstructs.
 */
using System.Collections.Generic;
using Antlr4.Runtime.Tree;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects
{
    public interface ISemanticSqlListener : IParseTreeListener
    {
        IEnumerable<ISqlConstruct> ResolveConstructs();
    }
}
