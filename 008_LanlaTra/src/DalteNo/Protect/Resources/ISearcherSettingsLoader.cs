using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.Protect.Resources
{
    /// <summary>
    /// Interface for obtaining the correct protect/assess pattern resource from the Sensors
    /// embedded resources based on the <see cref="ProtectFeatures"/> and <see cref="IConfiguration"/>
    /// </summary>
    public interface ISearcherSettingsLoader
    {
        /// <summary>
        /// Gets the probe instructions in Json that pair with 
        /// <see cref="DalteNo.TeamServerMessages.Protect.ProtectFeatures.Hash256Pattern"/> and <see cref="ProtectFeatures.CommandInjectionPattern"/> and <see cref="ProtectFeatures.XssPattern"/>
        /// for the given <paramref name="config"/> and <paramref name="protectFeatures"/>.
        /// </summary>
        ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures protectFeatures, IConfiguration config);
    }
}
