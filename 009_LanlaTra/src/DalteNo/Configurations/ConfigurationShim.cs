using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.Configurations.ValueSources;
using DalteNo.TeamServerMessages;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.Configurations
{
    /// <summary>
    /// Intermediate steps to bridge loss of Telrario.Configuration.JsonLoader to
    /// Telrario.Configuration.KeplerLoader without losing the AutoResetEvent
    /// that synchronizes changes.
    ///
    /// All of this ConfigurationShim is going away in the near future but needs
    /// to be in place to get the new configuration subfolders merged.
    /// </summary>
    public class ConfigurationShim : CommonConfig.Config
    {
        private readonly IConfiguration configuration;
        private readonly SensorConfigValueSource configValueSource;

        /// <summary>
        /// Value returned as the configuration version
        /// </summary>
        private int configVersion;

        public ConfigurationShim(IConfiguration configuration,
            SensorConfigValueSource sensorConfigValueSource)
        {
            this.configuration = configuration;
            this.configValueSource = sensorConfigValueSource;
            this.configuration.ConfigChanged += ConfigurationOnConfigChanged;
        }

        private void ConfigurationOnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // this configuration version number will change every time the YAML gets
            // updated.  This allows ConfigService to roll up bunches of changes into a ruleset
            // for the agent and push out once every 10 seconds.  Once we have a rules engine in
            // the agent setting on largely independent keys this would go away, but for now, each
            // config change pushes out a new ruleset so this has to roll up calls during startup
            // to avoid spurious connect/disconnect messages (something we should fix in some
            // other way because having a 10-second delay in a production server's startup isn't
            // preferrable)
            this.configVersion++;
            // Version is incremented before subscribers are notified, so handlers reading
            // GetConfigVersion see the new value.
            OnConfigChanged(e);
        }

        public override string GetStringValue(string name,
            Features features = null,
            AppCreationSettings appSettings = null)
        {
            return this.configuration.GetValue<string>(name, features: features, appSettings: appSettings);
        }

        public override int GetIntValue(string name,
            Features features = null,
            AppCreationSettings appSettings = null)
        {
            return this.configuration.GetValue<int>(name, features: features, appSettings: appSettings);
        }

        public override bool GetBoolValue(string name,
            Features features = null,
            AppCreationSettings appSettings = null)
        {
            return this.configuration.GetValue<bool>(name, features: features, appSettings: appSettings);
        }

        public override string[] GetStringArrayValue(string name,
            Features features = null,
            AppCreationSettings appSettings = null)
        {
            return this.configuration.GetValue<string[]>(name, features: features, appSettings: appSettings);
        }

        public override void StartMonitoringForChanges()
        {
            // No-op
        }

        /// <summary>
        /// Changes are only computed for distinct instances; the same instance passed twice never
        /// raises an event.
        /// </summary>
        public override void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            // Writing the reference comparison instead of simple NotEqual because somebody may
            // choose to overload equals and I'm not yet certain what the semantics should be.
            // They can be two-phase insteaded merged when I'm more certain :)
            if (!ReferenceEquals(currentFeatures, newFeatures))
            {
                List<string> changedKeys = new List<string>();
                // currentFeatures is dereferenced without a null check, so it must be non-null
                // when the instances differ.
                currentFeatures.IdentifyChangedKeys(newFeatures, changedKeys);

                if (changedKeys != null && changedKeys.Count > 0)
                {
                    // Note: Supporting server-side settings may not matter given the
                    // change in sensor <-> TS handshake.
                    OnConfigChanged(new ConfigValuesChangedEventArgs(changedKeys, newFeatures));
                }
            }
        }

        public override void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            // left over bridging
        }

        public override HashSet<string> GetKeys()
        {
            // A new set is built on each call, so callers can modify it without touching the
            // configuration.
            return new HashSet<string>(this.configuration.GetKeys());
        }

        public override void PublishConfigUpdate(CommonConfig.Serialization.SerializableDictionary<string, string> values)
        {
            // Values flow back through the sensor value source, which is expected to raise
            // ConfigChanged and bump the version.
            this.configValueSource.UpdateConfig(values);
        }

        /// <summary>
        /// Sum of three counters, e.g. server 3, app 2 and local 5 give 10; different combinations
        /// can produce the same total.
        /// </summary>
        public override int GetConfigVersion(int serverVersion = 0, int appVersion = 0)
        {
            // This controls the XML snapshot that TS uses to invalidate server-side
            // configs and ingests.
            return serverVersion + appVersion + this.configVersion;
        }
    }
}
