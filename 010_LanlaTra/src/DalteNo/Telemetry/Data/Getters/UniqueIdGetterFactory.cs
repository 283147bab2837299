using System;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// A factory for creating a <see cref="IUniqueIdGetter"/>
    /// </summary>
    public class UniqueIdGetterFactory : IUniqueIdGetterFactory
    {
        private readonly IRuntimeUtil _runtimeUtil;
        
        private readonly Func<MacAddressGetter> _defaultFactory;
        private readonly Func<AzureUniqueIdGetter> _azureFactory;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly Func<ClusterIdGetter> _clusterIdFactory;

        /// <summary>
        /// Constructs a <see cref="UniqueIdGetterFactory"/>
        /// </summary>
        /// <param name="runtimeUtil">Used to check whether the current environment is Azure</param>
        /// <param name="environmentWrap">Used to check environment variables</param>
        /// <param name="azureFactory">Used to generate a AzureUniqueIdGetter if on the Azure environment</param>
        /// <param name="clusterIdFactory">Used to generate a <see cref="ClusterIdGetter">cluster id getter</see> </param>
        /// <param name="defaultFactory">Used to generate a MacAddressGetter otherwise</param>
        public UniqueIdGetterFactory(IRuntimeUtil runtimeUtil, 
                                     IEnvironmentWrap environmentWrap, 
                                     Func<AzureUniqueIdGetter> azureFactory, 
                                     Func<ClusterIdGetter> clusterIdFactory, 
                                     Func<MacAddressGetter> defaultFactory)
        {
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
            _azureFactory = azureFactory;
            _clusterIdFactory = clusterIdFactory;
            _defaultFactory = defaultFactory;
        }
        
        /// <inheritdoc />
        public IUniqueIdGetter Create() 
        { 
            // A non-blank cluster id variable takes priority over Azure detection. An exception
            // while reading it is treated the same as the variable being absent.
            try
            {
                if (!string.IsNullOrWhiteSpace(_environmentWrap.GetEnvironmentVariable("TELRARIO_CLUSTER_ID")))
                {
                    return _clusterIdFactory.Invoke();
                }
            }
            catch
            {
                // any error trying to get the environment means to ignore the clusterId env variable
            }
    
            // When neither the cluster id nor Azure applies, the MAC address getter is the
            // fallback.
            if (_runtimeUtil.AzureEnvironment)
            {
                return _azureFactory.Invoke();
            }

            return _defaultFactory.Invoke();
        }
    }
}
