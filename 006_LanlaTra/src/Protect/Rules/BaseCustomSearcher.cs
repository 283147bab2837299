/*
 * Abstract base for searchers that stores the identifier given at construction, returns it from
 * ToString, and leaves ImpactOf(value, cancellationToken) for subclasses to implement.
 */
using System.Threading;
using DalteNo.Configurations;

namespace LanlaTra.Protect.Rules;

public abstract class BaseCustomSearcher : ICustomSearcher
{
    public string Id { get; }

    protected BaseCustomSearcher(string id)
    {
        Id = id;
    }

    public override string ToString()
    {
        return Id;
    }

    public abstract int ImpactOf(string value, CancellationToken cancellationToken);
}
