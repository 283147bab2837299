using System;
using System.Linq;

namespace DalteNo.TeamServer
{
    /// <summary>
    /// Per-server state used when reporting server activity.
    /// </summary>
    public interface IRequestServerInfo
    {
        // ID assigned by Team Server
        string ServerType { get; }

        // Path from Config File to /Telrario/ folder if outside root.
        string ServerPath { get; }

        // Name from Config File
        string ServerName { get; }

        DateTime ServerActivityLastUpdate { get; set; }

        TeamServerMessages.ServerFeatureConfig FeatureConfig { get; set; }

        /// <summary>
        /// Read-only version number; it changes only through IncrementConfigVersion.
        /// </summary>
        int ConfigVersion { get; }
        void IncrementConfigVersion();
    }
}
