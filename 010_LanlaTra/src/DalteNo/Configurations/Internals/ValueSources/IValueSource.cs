using System;
using System.Collections.Generic;
using DalteNo.Configurations.Validation;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Call Initialize before relying on SourceChanged; the event stays silent until
    /// StartMonitoringForChanges is called.
    /// </summary>
    public interface IValueSource
    {
        /// <summary>
        /// Indicates changes to this value source.
        ///
        /// This source event can only be raised after `Initialize` completes.
        /// </summary>
        event EventHandler<Models.SourceChangedEventArgs> SourceChanged;

        bool IsInitialized { get; }
        /// <summary>
        /// Issues collects the problems this source found.
        /// </summary>
        List<ConfigIssue> Issues { get; }

        /// <summary>
        /// Initialize this value source
        /// </summary>
        void Initialize();


        /// <summary>
        /// Start monitoring for changes that may impact this source and raise the `SourceChanged` event.
        /// Until monitoring is started, `SourceChanged` is not raised.
        /// </summary>
        /// <param name="config">global configuration</param>
        void StartMonitoringForChanges(IConfiguration config);

        /// <summary>
        /// Try to fetch the configuration value for the given key
        ///
        /// This is for application key/values (project config, env vars, etc).
        /// </summary>
        bool TryGetValue(string key, out string value);
    }
}
