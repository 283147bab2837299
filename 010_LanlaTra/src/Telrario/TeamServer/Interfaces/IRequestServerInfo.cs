using DalteNo.TeamServerMessages;
using System;

namespace Telrario.TeamServer.Interfaces
{
    /// <summary>
    /// The IRequestServerInfo interface is implemented by any type that
    /// provides server information to a request.
    /// </summary>
    public interface IRequestServerInfo
    {
        /// <summary>
        /// Raised when the feature configuration is updated. FeatureConfig has a public setter and
        /// can change while a request holds this instance, so read it when it is used rather than
        /// caching it.
        /// </summary>
        event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

        /// <summary>
        /// The type of server.
        /// </summary>
        string ServerType { get; }

        /// <summary>
        /// The path to the server.
        /// </summary>
        string ServerPath { get; }

        /// <summary>
        /// Gets or sets the name of the server.
        /// </summary>
        /// <value></value>
        string ServerName { get; }

        /// <summary>
        /// Gets or sets the date time value that needs to be observed before a
        /// server would no longer be considered active.
        /// </summary>
        /// <value></value>
        DateTime ServerActivityLastUpdate { get; set; }

        /// <summary>
        /// Gets or sets the given feature configuration instance for a given agent.
        /// </summary>
        /// <value></value>
        ServerFeatureConfig FeatureConfig { get; set; }
    }
}
