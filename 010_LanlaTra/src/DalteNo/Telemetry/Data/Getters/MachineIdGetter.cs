using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// A getter for getting a unique id for the current machine, hashed for privacy
    /// </summary>
    public class MachineIdGetter : IMachineIdGetter
    {
        private readonly IUniqueIdGetter _uniqueIdGetter;
        private readonly Sha256Hasher _hasher;

        /// <summary>
        /// Constructs a <see cref="MachineIdGetter"/>
        /// </summary>
        /// <param name="uniqueIdGetterFactory">The Factory used to create a <see cref="IUniqueIdGetter"/></param>
        /// <param name="hasher">The hasher used to obfuscate the machine id once it's gathered</param>
        public MachineIdGetter(IUniqueIdGetterFactory uniqueIdGetterFactory, Sha256Hasher hasher)
        {
            // The unique id getter is created once here, so the choice between cluster id, Azure
            // and MAC address is fixed for the life of this instance.
            _uniqueIdGetter = uniqueIdGetterFactory.Create();
            _hasher = hasher;
        }
        
        /// <inheritdoc />
        public async Task<string> GetMachineIdAsync(CancellationToken cancellationToken = default)
        {
            string uniqueId = await _uniqueIdGetter.GetUniqueIdAsync(cancellationToken).ConfigureAwait(false);

            // When no unique id is available, a random value prefixed with an underscore is
            // returned instead; it changes on every call and can never collide with a hash, which
            // has no underscore.
            if (uniqueId != null)
            {
                return _hasher.Hash(uniqueId);
            }
            else
            {
                return $"_{Guid.NewGuid():N}";
            }
        }
    }
}
