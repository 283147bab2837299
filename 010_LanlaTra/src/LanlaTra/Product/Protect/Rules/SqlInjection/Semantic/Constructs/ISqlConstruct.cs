using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs
{
    /// <summary>
    /// Represents a possible input that can be evaluated by a particular tagger in order to determine whether it's an SQLi attack.
    /// </summary>
    public interface ISqlConstruct
    {
        /// <summary>
        /// <see cref="FindingContext"/> which encapsulates knowledge about the exact place from where this construct was derived.
        /// </summary>
        FindingContext Context { get; set; }
    }
}
