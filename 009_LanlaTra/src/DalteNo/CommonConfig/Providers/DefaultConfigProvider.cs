/*
 * Serves configuration defaults read from a YAML resource embedded in this assembly. The
 * constructor parses the resource once into a string dictionary, and every lookup reads only that
 * dictionary. Server features and app settings play no part here. The change-monitoring,
 * change-check and update methods have empty bodies, so the values stay as loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.CommonConfig.Serialization;
using DalteNo.Configurations.Util;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.CommonConfig.Util;

namespace DalteNo.CommonConfig.Providers
{
    public class DefaultConfigProvider : IConfigProvider
    {
        public const string DEFAULT_CONFIG_FILENAME = "DalteNo.CommonConfig.default.yaml";

        private Dictionary<string, string> mAllValues;
        private EventHandler<ConfigValuesChangedEventArgs> mConfigChangedHandlers;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged
        {
            add { mConfigChangedHandlers += value; }
            remove { mConfigChangedHandlers -= value; }
        }

        public DefaultConfigProvider()
        {
            var asm = typeof(DefaultConfigProvider).Assembly;
            // The name is passed as is, so it must match the manifest resource name exactly. A
            // missing resource fails construction with FileNotFoundException rather than leaving
            // an empty dictionary.
            using (Stream stream = asm.GetManifestResourceStream(DEFAULT_CONFIG_FILENAME))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Failed to find '" + DEFAULT_CONFIG_FILENAME + "' in assembly:" + asm.FullName);
                }

                mAllValues = YamlParser.ParseCommonConfigIntoDictionary(stream);
            }
        }

        /// <summary>
        /// features and appSettings are ignored. A hit always yields the stored string, so callers
        /// must parse ints, bools or comma lists themselves.
        /// </summary>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            if (mAllValues.TryGetValue(name, out string defaultConfigResult)) {
                value = defaultConfigResult;
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Adds into the caller's set, so keys already present are kept once.
        /// </summary>
        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach (var key in mAllValues.Keys)
            {
                configKeys.Add(key);
            }
        }

        /// <summary>
        /// This implementation does nothing, the defaults are whatever they are, as they are embedded in the assembly.
        /// </summary>
        public void StartMonitoringForChanges()
        {
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            // Do Nothing
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            // Do Nothing
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            // Do Nothing
        }

        /// <summary>
        /// Stays 0 because the loaded values never change after construction.
        /// </summary>
        public int GetConfigVersion()
        {
            return 0;
        }
    }
}
