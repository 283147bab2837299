using DalteNo.Utilities;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Util
{
    /// <summary>
    /// Compares the current feature set from the server with a new one to decide whether the change
    /// can only take effect after a restart.
    /// </summary>
    public static class ServerFeaturesHelper
    {
        /// <summary>
        /// There are a couple of things that will require the app to be restarted:
        ///   - We rely on Assess.Enabled to install/uninstall our agent
        ///   - Likewise for Protect
        ///   - If certain Assess settings change since we send them to the CLR when we start
        ///   - Inventory enabled to install/wrap Classes and Methods
        /// If any of those changes, we only log and let the user manually restart if needed
        /// </summary>
        public static bool DoesServerChangeRequireAppRestart(Features featureConfig, Features newConfig)
        {
            // We currently already restart the agent when assess or protect is enabled/disabled
            if (!featureConfig.Assess.Enabled.Equals(newConfig.Assess.Enabled)
                || !featureConfig.Protect.Enabled.Equals(newConfig.Protect.Enabled))
            {
                return true;
            }

            // Checking the individual validators enabled/disabled up front has the risk of
            // missing a case where server adds a new validator type and didn't update the client
            if (!CollectionUtil.IsSameList(featureConfig.Assess.Sanitizers, newConfig.Assess.Sanitizers)
                || !CollectionUtil.IsSameList(featureConfig.Assess.Validators, newConfig.Assess.Validators))
            {
                return true;
            }

            // Any difference in inventory settings, as judged by the Inventory type's Equals,
            // requires a restart.
            return !featureConfig.Inventory.Equals(newConfig.Inventory);
        }
    }
}
