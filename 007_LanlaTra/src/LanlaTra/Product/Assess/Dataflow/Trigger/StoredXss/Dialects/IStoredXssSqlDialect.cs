/*
 * SQL dialect contract: it parses SQL text into a parse tree with context, supplies the listeners
 * that walk that tree, and reports which database command types it can parse.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects
{
    public interface IStoredXssSqlDialect
    {
        ParseTreeWithContext CreateParseTree(string sql);
        IEnumerable<IStoredXssSqlListener> CreateListeners();
        bool CanParseType(Type dbCommandType);
    }
}
