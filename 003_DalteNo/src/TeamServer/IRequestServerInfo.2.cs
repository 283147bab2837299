/*
 * Server-side view of a server's identity, activity time and feature config; ConfigVersion has no
 * setter here, so through this interface it changes only by IncrementConfigVersion.
 */
namespace DalteNo.TeamServer
{
    using System;
    using TeamServerMessages = DalteNo.TeamServerMessages;

    public interface IRequestServerInfo
    {
        string ServerType { get; }
        string ServerPath { get; }
        string ServerName { get; }
        DateTime ServerActivityLastUpdate { get; set; }
        TeamServerMessages.ServerFeatureConfig FeatureConfig { get; set; }
        int ConfigVersion { get; }
        void IncrementConfigVersion();
    }
}
