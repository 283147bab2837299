/*
 * Decides whether a new server feature set differs from the current one in a way that needs an
 * application restart.
 */
extern alias protobuf;

using System;
using System.Xml.Serialization;
using DalteNo.Utilities;
using protobuf::ProtoBuf;

namespace DalteNo.Config
{
    public static class ServerFeaturesHelper
    {
        public static bool DoesServerChangeRequireAppRestart(TeamServerMessages.Features featureConfig, TeamServerMessages.Features newConfig)
        {
            // Any single difference means a restart: a flipped assessment or defend switch,
            // changed sanitizer or validator lists, or unequal inventory settings.
            bool restart =
            featureConfig.Assessment.Enabled != newConfig.Assessment.Enabled ||
                featureConfig.Defend.Enabled != newConfig.Defend.Enabled ||
                !CollectionUtil.IsSameList(featureConfig.Assessment.Sanitizers, newConfig.Assessment.Sanitizers) ||
                !CollectionUtil.IsSameList(featureConfig.Assessment.Validators, newConfig.Assessment.Validators) ||
                !featureConfig.Inventory.Equals(newConfig.Inventory);

            return restart;
        }
    }
}
