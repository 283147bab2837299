/*
 * Base class for value sources. It gives each source a SourceChanged event whose subscriber list
 * is updated without locks, an IsInitialized flag and an overridable Initialize hook; subclasses
 * call OnSourceChanged after altering their values.
 */
using DalteNo.Configurations.Models;
using System;

namespace DalteNo.Configurations.ValueSources
{
    /// <summary>
    /// Base class for value sources which provide a finite number of read-only values.
    /// </summary>
    public abstract class ValueSource : IValueSource
    {
        private EventHandler<SourceChangedEventArgs> _SourceChanged;

        /// <summary>
        /// Subscribing reads the current delegate, builds a combined one, and stores it only if the
        /// field still holds what was read. If another thread changed the field meanwhile,
        /// CompareExchange returns the newer value and the loop retries with it. Remove follows the
        /// same pattern.
        /// </summary>
        public event EventHandler<SourceChangedEventArgs> SourceChanged
        {
            add
            {
                EventHandler<SourceChangedEventArgs> eventHandlerA;
                EventHandler<SourceChangedEventArgs> eventHandler = _SourceChanged;
                do
                {
                    eventHandlerA = eventHandler;
                    EventHandler<SourceChangedEventArgs> eventHandlerB = (EventHandler<SourceChangedEventArgs>)Delegate.Combine(eventHandlerA, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref _SourceChanged, eventHandlerB, eventHandlerA);
                } while (eventHandler != eventHandlerA);
            }
            remove
            {
                EventHandler<SourceChangedEventArgs> eventHandlerA;
                EventHandler<SourceChangedEventArgs> eventHandler = _SourceChanged;
                do
                {
                    eventHandlerA = eventHandler;
                    EventHandler<SourceChangedEventArgs> eventHandlerB = (EventHandler<SourceChangedEventArgs>)Delegate.Remove(eventHandlerA, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref _SourceChanged, eventHandlerB, eventHandlerA);
                } while (eventHandler != eventHandlerA);
            }
        }

        private bool _IsInitialized;
        public bool IsInitialized
        {
            get { return this._IsInitialized; }
            set { this._IsInitialized = value; }
        }

        protected virtual void OnSourceChanged(SourceChangedEventArgs e = null)
        {
            // Copying to a local means an unsubscribe between the null check and the call cannot
            // leave a null delegate to invoke. A null argument is replaced by a fresh
            // SourceChangedEventArgs.
            var handler = _SourceChanged;
            if (handler == null)
            {
                return;
            }
            handler(this, e == null ? new SourceChangedEventArgs() : e);
        }

        public virtual void Initialize()
        {
        }
    }
}
