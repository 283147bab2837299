/*
 * Builds an application id by hashing the unique id from the factory-created getter joined with
 * the application root path. The same unique id and root path therefore give the same id on every
 * call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Getters;

namespace LanlaTra.Telemetry.Getters
{
	public class ApplicationIdGetter
	{
		private readonly IUniqueIdGetter _uniqueIdGetter;
		private readonly Sha256Hasher _hasher;
		private readonly string _applicationRootPath;

		public ApplicationIdGetter(
			StartupContext startupContext,
			IUniqueIdGetterFactory uniqueIdGetterFactory,
			Sha256Hasher hasher)
		{
			_uniqueIdGetter = uniqueIdGetterFactory.Create();
			_hasher = hasher;
			_applicationRootPath = startupContext.ApplicationRootPath;
		}

		public async Task<string> GetApplicationId(CancellationToken cancellationToken = default)
		{
			var simpleUniqueId = await _uniqueIdGetter
				.GetUniqueIdAsync(cancellationToken).ConfigureAwait(false);

			if (string.IsNullOrWhiteSpace(simpleUniqueId) || string.IsNullOrWhiteSpace(_applicationRootPath))
			{
				// If either part is blank, this falls back to an underscore plus the 32 hex digits
				// of a fresh GUID, which differs on every call.
				return $"_{Guid.NewGuid().ToString("N")}";
			}

			var uniqueString = simpleUniqueId + _applicationRootPath;
			var hashedSimpleId = _hasher.Hash(uniqueString);
			return hashedSimpleId;
		}
	}
}
