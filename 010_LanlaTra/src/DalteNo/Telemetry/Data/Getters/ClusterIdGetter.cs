/*
 * Supplies a cluster id from the TELRARIO_CLUSTER_ID environment variable as a completed task,
 * yielding null rather than throwing when the variable is unset, blank or unreadable.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Wrappers;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
{
    public class ClusterIdGetter : IUniqueIdGetter
    {
        private readonly IEnvironmentWrap _environmentWrap;

        public ClusterIdGetter(IEnvironmentWrap environmentWrap)
        {
            _environmentWrap = environmentWrap;
        }

        public Task<string> GetUniqueIdAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var environmentVariable = _environmentWrap.GetEnvironmentVariable("TELRARIO_CLUSTER_ID");

                // Trimming before the blank check turns " abc " into "abc", while "   " trims to
                // empty and becomes null below.
                var id = environmentVariable == null
                    ? null
                    : environmentVariable.Trim();

                if (string.IsNullOrWhiteSpace(id))
                {
                    return Task.FromResult<string>(null);
                }

                return Task.FromResult(id);
            }
            catch
            {
                // Any exception from the read is reported as no id.
                return Task.FromResult<string>(null);
            }
        }
    }
}
