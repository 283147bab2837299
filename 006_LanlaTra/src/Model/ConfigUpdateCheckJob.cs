/*
 * A background job polls a service for runtime configuration updates and applies them to the
 * sensors. The base job calls CheckForConfigUpdate with elapsed milliseconds. Once more than one
 * minute has built up, it asks MessageClientManager for an update, passing the last applied config
 * version. When the reply says to update, UpdateConfig adjusts stack-trace capture and caching,
 * then publishes the settings to IConfig. It reinitializes exclusions and rule actions when the
 * app creation settings differ, and reconfigures protect. It stores the new version last, so the
 * next poll reports it.
 */
using LanlaTra.Protect;
using System;
using DalteNo;
using LanlaTra.Sensors;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Exclusions;

namespace LanlaTra.Model
{
    public class ConfigUpdateCheckJob : SensorBackgroundJob
    {
        private readonly TimeSpan _checkInterval = new TimeSpan(0, 1, 0);
        /// <summary>
        /// Milliseconds gathered since the last poll. It is reset to 0 after every poll, whatever
        /// the poll returned.
        /// </summary>
        private int _timeSinceLastCheck;
        /// <summary>
        /// Version of the last applied config. It starts at 0 and changes only at the end of
        /// UpdateConfig.
        /// </summary>
        private int _configVersion;

        private readonly SensorsInitState _sensorsState;
        private readonly IStackTraceDictionary _stackTraceDictionary;
        private readonly IDataStructureFactory _dataStructureFactory;
        private readonly IExclusionManager _exclusionManager;
        private readonly IProtectManager _protectManager;
        private readonly IConfig _config;

        public ConfigUpdateCheckJob(SensorsInitState sensorsState, IStackTraceDictionary stackTraceDictionary, IDataStructureFactory dataStructureFactory, IExclusionManager exclusionManager, IProtectManager protectManager, IConfig config) 
            : base(SensorBackgroundJobType.ConfigUpdateCheck)
        {
            _sensorsState = sensorsState;
            _stackTraceDictionary = stackTraceDictionary;
            _dataStructureFactory = dataStructureFactory;
            _exclusionManager = exclusionManager;
            _protectManager = protectManager;
            _config = config;
            DelegateMethod = CheckForConfigUpdate;
        }

        private void CheckForConfigUpdate(int elapsedMs)
        {
            // The comparison is strict, and the tick that triggers a poll adds no time. With 1000
            // ms ticks the counter reaches 60000 after 60 ticks. Tick 61 is not past the limit and
            // raises it to 61000. The poll runs on tick 62.
            if (_timeSinceLastCheck > _checkInterval.TotalMilliseconds)
            {
                var configUpdateMessage = MessageClientManager.Instance.GetConfigUpdate(_sensorsState.Application, _configVersion);
                if (configUpdateMessage != null)
                {
                    if (configUpdateMessage.ShouldUpdate)
                    {
                        Logging.LogInfo($"New config received. Version: {configUpdateMessage.ConfigVersion}, Should update: True.");
                        UpdateConfig(configUpdateMessage);
                    }
                    else
                    {
                        Logging.LogDebug($"New config received.  Version: {configUpdateMessage.ConfigVersion}, Should update: False");
                    }
                }
                else
                {
                    // A null reply is only logged. The timer still resets below, so the retry
                    // waits a full interval.
                    Logging.LogError("Error getting config update from service.");
                }

                _timeSinceLastCheck = 0;
            }
            else
            {
                _timeSinceLastCheck += elapsedMs;
            }
        }

        private void UpdateConfig(SensorConfigUpdateDTO newConfigMessage)
        {
            // Repeats the ShouldUpdate check and also returns when there are no settings, leaving
            // the version unchanged.
            if (!newConfigMessage.ShouldUpdate || newConfigMessage.UpdatedSettings == null)
            {
                return;
            }
            
            Logging.LogDebug("A message to update the sensors runtime configurations is currently being processed.");
            foreach (var kv in newConfigMessage.UpdatedSettings.Values)
            {
                Logging.LogDebug($"Received: {kv.Key}: [{kv.Value}].");
            }

            var sensorUpdateSettings = newConfigMessage.UpdatedSettings;
            
            // Stack-trace settings are touched only when this key is present in the update.
            if (sensorUpdateSettings.Values.ContainsKey("assess.stacktraces"))
            {
                var prevStackTraceConfig = GetStackTraceConfig();
                var newStackTraceConfig = ConfigUtil.ParseStackTraceConfig(sensorUpdateSettings.Values["assess.stacktraces"]);

                // The previous value comes from IConfig, which still holds the old setting because
                // PublishConfigUpdate runs further down. Moving that call above this point would
                // hide every change.
                if (prevStackTraceConfig != newStackTraceConfig)
                {
                    Logging.LogAlways(LoggingLevel.INFO, $"Stack trace configuration changed to: {newStackTraceConfig}");
                    // Propagator stack traces are enabled for every mode except ASSESSMENT_ONLY.
                    _sensorsState.EnablePropagatorStackTraces = newStackTraceConfig != StackTraceConfiguration.ASSESSMENT_ONLY;

                    var shouldLookup = newStackTraceConfig == StackTraceConfiguration.ALL_SIGNAL_SOURCES_AND_SINKS;
                    // File info lookup is on only for ALL_SIGNAL_SOURCES_AND_SINKS. The cache is
                    // cleared only when that flag actually flips, so entries built under the other
                    // setting are dropped.
                    if (StackTraceCache.ShouldLookUpFileInfo != shouldLookup) {
                        StackTraceCache.ShouldLookUpFileInfo = shouldLookup;
                        StackTraceCache.ClearCache();
                    }
                }
            }

            // The key may be absent from an update, in which case the caching setting is left as is.
            var cachingEnabled = sensorUpdateSettings.Values.ContainsKey("assess.cache.enable_stacktrace_cache")
                ? sensorUpdateSettings.Values["assess.cache.enable_stacktrace_cache"]
                : null;

            // An absent, empty or unparseable value leaves caching as it is, because TryParse
            // returns false for text that is not a boolean.
            if (!string.IsNullOrEmpty(cachingEnabled))
            {
                if (bool.TryParse(cachingEnabled, out var parsedCache) && StackTraceCache.ShouldCacheStackTraces != parsedCache)
                {
                    Logging.LogAlways(LoggingLevel.INFO, "Stack trace should cache configuration changed to: " + parsedCache);
                    // The dictionary is cleared before Init so that entries cached under the old
                    // setting do not survive.
                    _stackTraceDictionary.ClearCache();
                    
                    // Re-initializes with the new caching flag and the current file-info setting,
                    // which the block above may have just changed.
                    StackTraceCache.Init(_stackTraceDictionary, _dataStructureFactory, parsedCache, StackTraceCache.ShouldLookUpFileInfo);
                }
            }
            
            // Publishes every received setting to IConfig.
            _config.PublishConfigUpdate(sensorUpdateSettings.Values);
            
            // Uses static Equals, so a null on either side is compared without calling a member on
            // it.
            if (!Equals(_sensorsState.AppCreationSettings, sensorUpdateSettings.AppCreationSettings))
            {
                if (!sensorUpdateSettings.AppCreationSettings.Exclusions.Equals(_sensorsState.AppCreationSettings.Exclusions))
                {
                    // The exclusion manager is rebuilt only when the exclusions themselves differ,
                    // not on every app-settings change.
                    _exclusionManager.Initialize(sensorUpdateSettings.AppCreationSettings.Exclusions);
                    Logging.LogInfo("Exclusion settings have been updated.");
                }

                // The state is replaced before DisableRules, which is handed the newly stored
                // settings.
                _sensorsState.AppCreationSettings = sensorUpdateSettings.AppCreationSettings;
                _sensorsState.RuleActionMap.DisableRules(_config, _sensorsState.AppCreationSettings);
            }
            // Protect is reconfigured on every applied update, whether or not its settings
            // changed.
            _protectManager.Configure(_config, sensorUpdateSettings.Protect, sensorUpdateSettings.AppCreationSettings);
            
            // The version is recorded only after all earlier steps have run, so the next
            // GetConfigUpdate call sends it.
            _configVersion = newConfigMessage.ConfigVersion;
            Logging.LogDebug($"The runtime configuration update has completed successfully, the current config version is {_configVersion}.");
        }

        private StackTraceConfiguration GetStackTraceConfig()
        {
            // Reads the stack-trace mode currently stored in IConfig.
            return ConfigUtil.ParseStackTraceConfig(_config.GetStringValue("assess.stacktraces"));
        }        
    }
}
