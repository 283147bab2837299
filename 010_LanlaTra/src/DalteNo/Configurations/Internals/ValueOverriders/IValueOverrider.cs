using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.ValueOverriders
{
    /// <summary>
    /// Implementations must cope with a null response as well as a filled one, and may be called
    /// repeatedly over the application's lifetime.
    /// </summary>
    public interface IValueOverrider
    {
        /// <summary>
        /// Receive an opportunity to modify response
        ///
        /// <para>
        /// This may be called when response is null or contains ConfigSetting instances that are valid.
        /// </para>
        /// 
        /// <para>
        /// This may be called multiple times throughout the lifecycle of the application. Implementations
        /// should focus on any logic that needs to be totally encapsulated (changes to the underlying
        /// runtime) or that is dependent on changes not easily monitored.
        /// </para>
        /// </summary>
        /// <param name="response">response to be overridden</param>
        void ApplyOverrides(ConfigurationRequest request, ConfigurationResponse response);
    }
}
