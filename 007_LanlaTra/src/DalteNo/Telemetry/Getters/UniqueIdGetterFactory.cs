using DalteNo.Utilities;
using System;

namespace DalteNo.Telemetry.Getters
{
    /// <summary>
    /// A factory implementation of <see cref="IUniqueIdGetter"/>.
    /// </summary>
    public class UniqueIdGetterFactory : IUniqueIdGetterFactory
    {
        private readonly IRuntimeUtil _runtimeUtil;

        private readonly Func<AzureUniqueIdGetter> _azureFactory;

        private readonly Func<MacAddressGetter> _defaultFactory;

        /// <summary>
        /// Ctor.
        /// </summary>
        public UniqueIdGetterFactory(IRuntimeUtil runtimeUtil, Func<AzureUniqueIdGetter> azureFactory, Func<MacAddressGetter> defaultFactory)
        {
            _runtimeUtil = runtimeUtil;
            _azureFactory = azureFactory;
            _defaultFactory = defaultFactory;
        }

        /// <summary>
        /// Gets an instance of <see cref="AzureUniqueIdGetter"/> if this process is
        /// running in the Azure context, otherwise returns an instance of <see cref="MacAddressGetter"/>.
        /// </summary>
        public IUniqueIdGetter Create()
        {
            // The environment is checked on every Create call, not once at construction. The
            // chosen factory is invoked each time.
            if (_runtimeUtil.AzureEnvironment)
            {
                return _azureFactory();
            }
            else
            {
                return _defaultFactory();
            }
        }
    }
}
