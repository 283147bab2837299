/*
 * Holds the current XmlContext per asynchronous flow, so a value set in one request's async chain
 * stays separate from other flows.
 */
using System.Threading;
using LanlaTra.Product.Protect.Rules.Xxe;

namespace LanlaTra.Protect.Rules.Xxe;

public class XmlContextAccessor : IXmlContextAccessor
{
    private readonly AsyncLocal<XmlContext> _xmlContext = new();

    public XmlContext Current
    {
        get => _xmlContext.Value;
        set => _xmlContext.Value = value;
    }
}
