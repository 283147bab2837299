using System.Threading;

namespace LanlaTra.Product.Protect.Rules
{
    /// <summary>
    /// A searcher that scores a value.
    /// </summary>
    public interface ICustomSearcher
    {
        string Id { get; }

        int ImpactOf(string value, CancellationToken cancellationToken);
    }
}
