/*
 * Parse-tree listener that can also hand back the SQL constructs it resolved.
 */
using System.Collections.Generic;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;
using Antlr4.Runtime.Tree;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects
{
    public interface IStoredXssSqlListener : IParseTreeListener
    {
        IEnumerable<IStoredXssSqlConstruct> ResolveConstructs();
    }
}
