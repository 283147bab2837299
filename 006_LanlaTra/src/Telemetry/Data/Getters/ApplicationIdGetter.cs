/*
 * Produces an application id by hashing the unique id from the factory-made getter together with
 * the application root path. If either part is blank, a random id is returned instead, so such ids
 * differ on every call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Telemetry.Data;
using DalteNo.Telemetry.Data.Getters;

namespace LanlaTra.Telemetry.Data.Getters
{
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
            var applicationUniqueId = await _uniqueIdGetter.GetUniqueIdAsync(cancellationToken);

            if (string.IsNullOrWhiteSpace(applicationUniqueId) || string.IsNullOrWhiteSpace(_applicationRootPath))
            {
                // Example: "_" followed by 32 hex digits, since the "N" format drops hyphens and
                // braces.
                return string.Concat("_", Guid.NewGuid().ToString("N"));
            }

            // The two parts are joined with no separator before hashing.
            return _hasher.Hash(applicationUniqueId + _applicationRootPath);
        }
    }
}
