using LanlaTra.Product.Protect.Rules;
using System.Threading;

#pragma warning disable SA1401
#pragma warning disable SA1402

namespace LanlaTra.Product.Protect.Rules
{
    /// <summary>
    /// A searcher, whether custom file or within the assessment agent.
    /// </summary>
    public abstract class BaseCustomSearcher : ICustomSearcher
    {
        /// <summary>
        /// Gets the ID.
        /// </summary>
        public string Id { get; }

        /// <inheritdoc />
        protected BaseCustomSearcher(string id) => Id = id;

        /// <summary>
        /// The impact of the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The impact as an integer.</returns>
        public abstract int ImpactOf(string value, CancellationToken cancellationToken);

        /// <inheritdoc />
        public override string ToString() => Id;
    }

}
