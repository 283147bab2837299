/*
 * Builds an application identifier by hashing a machine-level unique id concatenated with the
 * application's root path. The same machine and path give the same id each run. When either part
 * is missing or whitespace, it returns "_" plus 32 hex digits from a new GUID, which differs on
 * every call.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using DalteNo;
    using DalteNo.Telemetry.Data.Getters;
    using DalteNo.Telemetry.Getters;
    using DalteNo.Telemetry;
    using DalteNo.Logs;
    using DalteNo.Telemetry.Data;
    using NLog;

    public class ApplicationIdGetter
    {
        private readonly IUniqueIdGetter _uniqueIdGetter;
        private readonly Sha256Hasher _hasher;
        private readonly string _applicationRootPath;

        public ApplicationIdGetter(StartupContext startupContext, IUniqueIdGetterFactory uniqueIdGetterFactory, Sha256Hasher hasher)
        {
            _uniqueIdGetter = uniqueIdGetterFactory.Create();
            _hasher = hasher;
            _applicationRootPath = startupContext.ApplicationRootPath;
        }

        public async Task<string> GetApplicationId(CancellationToken cancellationToken = default)
        {
            var uniqueId = await _uniqueIdGetter.GetUniqueIdAsync(cancellationToken);
            // The leading underscore marks the random fallback apart from a hashed id.
            if (string.IsNullOrWhiteSpace(uniqueId) || string.IsNullOrWhiteSpace(_applicationRootPath))
            {
                return "_" + Guid.NewGuid().ToString("N");
            }

            return _hasher.Hash(uniqueId + _applicationRootPath);
        }
    }
}
