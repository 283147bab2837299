/*
 * Keeps config values in a dictionary that tests fill and read back, and raises ConfigChanged when
 * UpdateConfig changes existing entries. Lookups come only from Values. The monitoring and
 * change-check methods do nothing. UpdateConfig is the only path that raises the event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DalteNo;
using DalteNo.TeamServerMessages;
using DalteNo.CommonConfig;
using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// Essentially the same as InternalCodeConfigProvider when used like InternalCodeConfigProvider, but with a ConfigChanged event. Used in unit tests to mock.
    /// </summary>
    public class MockConfigProvider : IConfigProvider
    {
        /// <summary>
        /// Backing delegate for ConfigChanged; the custom add and remove accessors update it with
        /// compare-exchange so concurrent subscribers are not lost.
        /// </summary>
        private EventHandler<ConfigValuesChangedEventArgs> configChangedEvent;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged
        {
            add
            {
                var handler = configChangedEvent;
                EventHandler<ConfigValuesChangedEventArgs> current;

                // Code from thread-safe atomic delegate add operation from docs:
                // https://docs.microsoft.com/en-us/dotnet/api/system.threading.interlocked.compareexchange?view=netframework-4.8#System_Threading_Interlocked_CompareExchange__1___0___0_0_

                do
                {
                    current = handler;
                    // CompareExchange stores the combined delegate only if the field still equals
                    // the snapshot in current; otherwise it returns the newer value and the loop
                    // retries from it.
                    handler = Interlocked.CompareExchange(ref configChangedEvent, (EventHandler<ConfigValuesChangedEventArgs>)Delegate.Combine(current, value), current);
                } while (handler != current);
            }
            remove
            {
                var handler = configChangedEvent;
                EventHandler<ConfigValuesChangedEventArgs> current;

                // Code from thread-safe atomic delegate remove operation from docs:
                // https://docs.microsoft.com/en-us/dotnet/api/system.threading.interlocked.compareexchange?view=netframework-4.8#System_Threading_Interlocked_CompareExchange__1___0___0_0_

                do
                {
                    current = handler;
                    // Same retry loop as add; Delegate.Remove returns null once the last handler
                    // is gone, which leaves the field null.
                    handler = Interlocked.CompareExchange(ref configChangedEvent, (EventHandler<ConfigValuesChangedEventArgs>)Delegate.Remove(current, value), current);
                } while (handler != current);
            }
        }

        /// <summary>
        /// The setter lets a test swap the whole dictionary; a null dictionary makes every lookup
        /// and key listing throw.
        /// </summary>
        public Dictionary<string, string> Values { get; set; }

        public MockConfigProvider()
        {
            this.Values = new Dictionary<string, string>();
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach (var k in Values.Keys)
            {
                configKeys.Add(k);
            }
        }

        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            if (Values.TryGetValue(name, out string internalValue))
            {
                value = internalValue;
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        public void StartMonitoringForChanges()
        {
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
        }

        /// <summary>
        /// Only keys already in Values with a different value are overwritten. For example, Values
        /// {a:"1"} with update {a:"2", b:"3"} sets a to "2", reports ["a"], and ignores b.
        /// </summary>
        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            var updatedConfigs = new List<string>();

            foreach (var key in values.Keys)
            {
                if (Values.ContainsKey(key) && values[key] != Values[key])
                {
                    Values[key] = values[key];
                    updatedConfigs.Add(key);
                }
            }
            // Raises one event per call with all changed keys, and none when nothing changed.
            if (updatedConfigs.Count > 0)
            {
                // Null-conditional invoke skips raising when no handler is subscribed.
                this.configChangedEvent?.Invoke(this, new ConfigValuesChangedEventArgs(updatedConfigs, null));
            }
        }

        public int GetConfigVersion()
        {
            return 0;
        }
    }
}
