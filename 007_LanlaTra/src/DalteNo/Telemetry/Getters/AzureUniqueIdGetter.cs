/*
 * Supplies a unique identifier by reading one environment variable through the injected wrapper.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Getters
{
    public class AzureUniqueIdGetter : IUniqueIdGetter
    {
        private readonly IEnvironmentWrap _environmentWrap;

        public AzureUniqueIdGetter(IEnvironmentWrap environmentWrap)
        {
            _environmentWrap = environmentWrap;
        }

        public Task<string> GetUniqueIdAsync(CancellationToken cancellationToken = default)
        {
            // Nothing here waits, so the cancellation token is never checked and the returned task
            // is already complete.
            return Task.FromResult(_environmentWrap.GetEnvironmentVariable("WEBSITE_OWNER_NAME"));
        }
    }
}
