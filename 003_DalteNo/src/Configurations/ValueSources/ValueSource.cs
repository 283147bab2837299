using System;
using DalteNo.Configurations.Models;

namespace DalteNo.Configurations.ValueSources
{
    /// <summary>
    /// Base class for the configuration stores behind the providers; it exposes change notification
    /// and an initialization hook.
    /// </summary>
    public abstract class ValueSource : IValueSource
    {
        /// <summary>
        /// This event should be emitted whenever the value SOURCE changes. This allows for receivers of these
        /// values to invalidate their caches and re-read the providers.
        /// Allows for TS config to override yaml for example.
        /// </summary>
        public event EventHandler<SourceChangedEventArgs> SourceChanged;

        /// <summary>
        /// Whether this source has been initialized.
        /// </summary>
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Event helper; will call delegates of SourceChanged event.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnSourceChanged(SourceChangedEventArgs e = null)
        {
            // Subscribers always receive non-null event arguments, even when the caller passes
            // none.
            SourceChanged?.Invoke(this, e ?? new SourceChangedEventArgs());
        }

        /// <summary>
        /// Hook for derived sources to prepare their values.
        /// </summary>
        public virtual void Initialize() { }
    }
}
