/*
 * Decides whether replacing the current server feature settings with new ones needs an application
 * restart, using ordered switch arms over both settings.
 */
using DalteNo.TeamServerMessages.Protect;
using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.Utilities
{
    public static class ServerFeaturesHelper
    {
        /// <summary>
        /// With no current settings, a restart is needed only when the new settings enable Protect.
        /// Dropping the settings entirely also needs one. Otherwise a restart follows any change in
        /// the Assess or Protect enabled flags, the Assess sanitizer or validator lists, or
        /// Inventory.
        /// </summary>
        public static bool DoesServerChangeRequireAppRestart(Features featureConfig, Features newConfig) =>
            featureConfig switch
            {
                null when newConfig switch
                {
                    {
                        Protect: {
                            // Example: old settings null and new Protect enabled returns true,
                            // while new Protect missing returns false.
                            Enabled: true
                        }
                    } => true,
                    _ => false
                } => true,

                { } when newConfig switch
                       {
                           null => true,
                           _ => false
                       } => true,

                { } when newConfig switch
                       {
                           { } when featureConfig.Assess?.Enabled != newConfig.Assess?.Enabled => true,
                           { } when featureConfig.Protect?.Enabled != newConfig.Protect?.Enabled => true,
                           { } when !CollectionUtil.IsSameList(featureConfig.Assess?.Sanitizers, newConfig.Assess?.Sanitizers) => true,
                           { } when !CollectionUtil.IsSameList(featureConfig.Assess?.Validators, newConfig.Assess?.Validators) => true,
                           _ => false,
                       } => true,

                { Inventory: { } f } when !f.Equals(newConfig.Inventory) => true,
                { Inventory: null } when newConfig.Inventory != null => true,
                _ => false
            };
    }
}
