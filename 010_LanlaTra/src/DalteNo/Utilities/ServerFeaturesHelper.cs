/*
 * Decides whether moving from the current feature settings to new ones needs an application
 * restart. The checks run in a fixed order and the first difference decides the result: Assess
 * enabled, Protect enabled, Assess sanitizers, Assess validators, then Inventory.
 */
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.TeamServerMessages;

namespace DalteNo.Utilities
{
    public static class ServerFeaturesHelper
    {
        public static bool DoesServerChangeRequireAppRestart(Features featureConfig, Features newConfig)
        {
            // If either settings object is null, no restart is required.
            if (featureConfig != null && newConfig != null)
            {
                bool doesRestartRequired;
                // With null-conditional access a missing Assess section reads as null, so null
                // against false counts as a change.
                if (featureConfig.Assess?.Enabled != newConfig.Assess?.Enabled)
                {
                    doesRestartRequired = true;
                }
                else if (featureConfig.Protect?.Enabled != newConfig.Protect?.Enabled)
                {
                    doesRestartRequired = true;
                }
                else if (featureConfig.Assess != null && !CollectionUtil.IsSameList(featureConfig.Assess.Sanitizers, newConfig.Assess?.Sanitizers))
                {
                    doesRestartRequired = true;
                }
                else if (featureConfig.Assess != null && !CollectionUtil.IsSameList(featureConfig.Assess.Validators, newConfig.Assess?.Validators))
                {
                    doesRestartRequired = true;
                }
                else if (featureConfig.Inventory == null)
                {
                    // With no current Inventory, a restart is needed only if the new settings add
                    // one.
                    doesRestartRequired = newConfig.Inventory != null;
                }
                else
                {
                    doesRestartRequired = !featureConfig.Inventory.Equals(newConfig.Inventory);
                }
                return doesRestartRequired;
            }
            return false;
        }
    }
}
