/*
 * Decides whether a new server feature configuration needs an application restart. This holds when
 * an Assess or Protect enabled flag changes, when the sanitizer or validator lists differ, or when
 * Inventory is unequal.
 */
using System;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace DalteNo.CommonConfig
{
    public static class ServerFeaturesHelper
    {
        public static bool DoesServerChangeRequireAppRestart(DalteNo.TeamServerMessages.Features featureConfig, DalteNo.TeamServerMessages.Features newConfig)
        {
            // Every Assess, Protect and Inventory member is dereferenced, so none may be null. The
            // chain stops at the first difference.
            return featureConfig.Assess.Enabled != newConfig.Assess.Enabled ||
                featureConfig.Protect.Enabled != newConfig.Protect.Enabled ||
                !CollectionUtil.IsSameList(featureConfig.Assess.Sanitizers, newConfig.Assess.Sanitizers) ||
                !CollectionUtil.IsSameList(featureConfig.Assess.Validators, newConfig.Assess.Validators) ||
                !featureConfig.Inventory.Equals(newConfig.Inventory);
        }
    }
}
