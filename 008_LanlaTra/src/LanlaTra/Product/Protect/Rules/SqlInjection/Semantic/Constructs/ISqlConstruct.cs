/*
 * Marks a construct found by semantic SQL analysis; its only member is a read-write
 * FindingContext.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs
{
    public interface ISqlConstruct
    {
        FindingContext Context { get; set; }
    }
}
