/*
 * Decides whether replacing the current server feature set with a new one needs an application
 * restart, returning true as soon as any watched setting differs.
 */
namespace DalteNo.Configurations.Util
{
    using DalteNo.Utilities;
    using DalteNo.TeamServerMessages;

    public static class ServerFeaturesHelper
    {
        public static bool DoesServerChangeRequireAppRestart(Features featureConfig, Features newConfig)
        {
            // Only these five settings count, so other fields of Features can change without a
            // restart.
            if (featureConfig.Assess.Enabled != newConfig.Assess.Enabled ||
                featureConfig.Protect.Enabled != newConfig.Protect.Enabled ||
                !CollectionUtil.IsSameList(featureConfig.Assess.Sanitizers,newConfig.Assess.Sanitizers) ||
                !CollectionUtil.IsSameList(featureConfig.Assess.Validators,newConfig.Assess.Validators) ||
                !featureConfig.Inventory.Equals(newConfig.Inventory))
            {
                return true;                
            }

            return false;
        }
    }
}
