/*
 * Server identity fields plus settable activity time and feature config; ConfigVersion is
 * read-only here and is advanced through IncrementConfigVersion.
 */
using DalteNo.TeamServerMessages;
using System;

namespace DalteNo.TeamServer
{
    public interface IRequestServerInfo
    {
        string ServerType { get; }
        string ServerPath { get; }
        string ServerName { get; }
        DateTime ServerActivityLastUpdate { get; set; }
        ServerFeatureConfig FeatureConfig { get; set; }
        int ConfigVersion { get; }
        void IncrementConfigVersion();
    }
}
