using System;
using System.Linq;
using DalteNo;
using DalteNo.Configurations.ValueSources;
using LanlaTra;
using DryIoc;

namespace EvraRel.Owin
{
    /// <summary>
    /// Host for running the sensors inside an Owin application
    /// </summary>
    public class TelrarioOwinHost : BaseTelrarioHost
    {
        private readonly InternalConfigValueSource _internalConfig;
        private readonly Func<IResolverContext> _getScope;

        /// <summary>
        /// Resolves the middleware object used in the Owin pipeline from the current scope.
        /// </summary>
        public TelrarioOwinMiddleware CreateMiddleware()
        {
            // A new middleware instance comes from whatever scope the delegate returns at call
            // time, so its lifetime follows that scope rather than this host.
            return _getScope().Resolve<TelrarioOwinMiddleware>();
        }
    }
}
