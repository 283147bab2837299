using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Getters;

namespace LanlaTra.Telemetry.Getters
{
    /// <summary>
    /// Get the Application ID for .NET Framework environment
    /// This ID is an obfuscated value that is combination of a configuration setting and the local application path.
    /// </summary>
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

        /// <summary>
        /// Returns a hash of the unique ID concatenated with the application root path, so the same
        /// install at the same path always maps to the same ID.
        /// </summary>
        public async Task<string> GetApplicationId(CancellationToken cancellationToken = default)
        {
            string binIdentifier = await this._uniqueIdGetter.GetUniqueIdAsync(cancellationToken);

            // Whitespace-only values count as missing. The leading underscore marks a random ID,
            // and a fresh GUID is drawn on every call, so these IDs never repeat.
            if (string.IsNullOrWhiteSpace(binIdentifier) || string.IsNullOrWhiteSpace(_applicationRootPath))
            {
                // If we were unable to read either value, generate a random one instead to avoid grouping unrelated apps.
                return "_" + Guid.NewGuid().ToString("N");
            }

            // Plain concatenation with no separator, so "ab"+"c" and "a"+"bc" hash the same.
            return _hasher.Hash(binIdentifier + _applicationRootPath);
        }
    }
}
