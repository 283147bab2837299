using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Tech;

namespace LanlaTra.Product.Inventory
{
    /// <summary>
    /// Builds actions that can send <c>InventoryMessage</c>__s about incoming web-service type calls.
    /// </summary>
    public interface IWebServiceComponentActionFactory
    {
        /// <summary>
        /// Returns a dataflow action that reports the web-service component matched by wsRule.
        /// </summary>
        IDataflowAction Create(ComponentWsRule wsRule);
    }
}
