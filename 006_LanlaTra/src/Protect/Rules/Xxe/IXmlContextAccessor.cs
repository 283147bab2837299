using LanlaTra.Product.Protect.Rules.Xxe;

namespace LanlaTra.Protect.Rules.Xxe;

/// <summary>
/// The XML context of the current flow.
/// </summary>
public interface IXmlContextAccessor
{
    XmlContext Current { get; set; }
}
