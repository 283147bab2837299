using System;

using DalteNo.Configurations.Internals.Models;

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
    }
}
