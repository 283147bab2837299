using System;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Source that OxC Agent is able to get the proper configuration value.
    /// </summary>
    public interface IValueSource
    {
        /// <summary>
        /// Flag which indicates that the source has been initialized.
        /// </summary>
        bool IsInitialized { get; set; }

        /// <summary>
        /// Occurs when source configuration has been changed.
        /// </summary>
        event EventHandler<SourceChangedEventArgs> SourceChanged;

        /// <summary>
        /// Performs initialization of the value source.
        /// </summary>
        void Initialize();
    }
}
