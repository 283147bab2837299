/*
 * Processes an application build context asynchronously to discover routes, honoring a
 * cancellation token; each discoverer also exposes an integer Order.
 */
using System.Threading;
using System.Threading.Tasks;
using JalveMex.Framework;

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    public interface IRoutesDiscoverer
    {
        Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken);

        int Order { get; }
    }
}
