using System;
using System.Collections.Generic;

using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Validation;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Defines any source of config values:
    ///
    /// - File mounted in container
    /// - Environment Variable
    ///
    /// etc.
    /// </summary>
    public abstract class ValueSource : IValueSource
    {
        public event EventHandler<SourceChangedEventArgs> SourceChanged;

        public bool IsInitialized { get; set; } = false;

        /// <summary>
        /// Problems found in the values this source read; null when it has found none.
        /// </summary>
        public List<ConfigIssue> Issues { get; protected set; }

        /// <summary>
        /// Raises SourceChanged with an empty argument object when none is given, so handlers never
        /// receive null. With no subscribers it does nothing.
        /// </summary>
        protected virtual void OnSourceChanged(SourceChangedEventArgs e = null)
        {
            if (SourceChanged == null)
            {
                return;
            }

            SourceChanged.Invoke(this, e ?? new SourceChangedEventArgs());
        }

        public virtual void Initialize() { }

        /// <summary>
        /// Sources whose values can change while the agent runs start watching them here.
        /// </summary>
        public virtual void StartMonitoringForChanges(IConfiguration config) { }

        public abstract bool TryGetValue(string key, out string value);
    }
}
