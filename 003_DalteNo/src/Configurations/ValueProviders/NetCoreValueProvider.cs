using DalteNo.Configurations.Models;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Placeholder for .NET Core application settings; resolves no values.
    /// </summary>
    public class NetCoreValueProvider : ValueProvider
    {
        /// <summary>
        /// The precedence order value for this provider.
        /// Precedence is determined by a for loop across providers in ConfigurationManager.
        /// I.E. order 10 has precedence over order 20.
        /// </summary>
        public override int Order => 20;

        /// <summary>
        /// The concrete name of the ValueProvider for friendly error messages.
        /// Return nameof(YourClass).
        /// </summary>
        public override string FriendlyName => "netcore-app-config";

        /// <summary>
        /// Always reports that no value was found.
        /// </summary>
        /// <param name="request">The TranslatedRequest to handle</param>
        /// <returns>ConfigurationResponse determining what was resolved on this provider</returns>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // With its order of 20 this provider never answers, so the request always passes on to
            // the next provider.
            return NotFound();
        }
    }
}
