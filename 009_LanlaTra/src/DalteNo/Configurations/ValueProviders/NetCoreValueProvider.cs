/*
 * Acts as a configuration value provider that never supplies a value: HandleRequest answers every
 * request with NotFound, so any lookup it receives reports the setting as absent.
 */
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueProviders;
namespace DalteNo.Configurations.ValueProviders
{
    using DalteNo;
    using DalteNo.Configurations;
    using DalteNo.Configurations.Internals.Models;

    /// <summary>
    /// Handles collecting app config for builds that use .Net Core
    /// </summary>
    public class NetCoreValueProvider : ValueProvider
    {
        public override int Order => 20;

        public override string FriendlyName
        {
            get { return "netcore-app-config"; }
        }

        /// <summary>
        /// The request's contents are never read.
        /// </summary>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            return NotFound();
        }


    }
}
