/*
 * Base of every value source: an Initialize step tracked by the settable IsInitialized flag, plus
 * a SourceChanged event.
 */
using System;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// http://en.wikipedia.org/wiki/Chain_of_responsibility_pattern
    /// </summary>
    public interface IValueSource
    {
        event EventHandler<SourceChangedEventArgs> SourceChanged;

        bool IsInitialized { get; set; }
        void Initialize();
    }
}
