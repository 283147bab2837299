/*
 * Supplies a unique id on Azure by returning the WEBSITE_OWNER_NAME environment variable, wrapped
 * in an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Wrappers;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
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
            // The cancellation token is ignored because the lookup is synchronous.
            return Task.FromResult(_environmentWrap.GetEnvironmentVariable("WEBSITE_OWNER_NAME"));
        }
    }
}
