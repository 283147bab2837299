/*
 * Exposes a fixed set of keys whose values are read from the server's Features or the app's
 * AppCreationSettings through TeamServerValueMapper each time they are asked for; nothing is
 * stored. ConfigChanged is raised when a comparison of server features finds changed keys.
 * Updates, monitoring and app setting changes do nothing.
 */
using System;
using System.Collections.Generic;
using DalteNo.CommonConfig.Constants;
using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages;

namespace DalteNo.CommonConfig.Providers.TeamServer
{
    public class TeamServerConfigProvider : IConfigProvider
    {
        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        // List keys which are bound to their team server config counterparts (app or server level)
        private static readonly HashSet<string> s_boundToredKeysList = new HashSet<string>
        {
            "agent.logger.level",
            "assess.enable",
            "assess.stacktraces",
            "assess.sampling.enable",
            "assess.sampling.baseline",
            "assess.sampling.request_frequency",
            "assess.sampling.window_ms",
            "protect.enable",
            "protect.rules.bot-blocker.enable",
            "agent.security_logger.syslog.enable",
            "agent.security_logger.syslog.facility",
            "agent.security_logger.syslog.ip",
            "agent.security_logger.syslog.port",
            "agent.security_logger.syslog.severity_blocked",
            "agent.security_logger.syslog.severity_exploited",
            "agent.security_logger.syslog.severity_probed",
            "agent.security_logger.syslog.connection_type",
            "inventory.enable",
            "inventory.analyze_libraries",
            "inventory.inspect_database",
            "inventory.inspect_ldap",
            "inventory.inspect_web_calls"
        };

        // List keys which are derived from the application settings
        private static readonly HashSet<string> s_featureKeysList = new HashSet<string>
        {
            "assess.disabled_rules",
            "protect.rules.cmd-injection.mode",
            "protect.rules.cmd-injection-semantic-dangerous-paths.mode",
            "protect.rules.cmd-injection-command-backdoors.mode",
            "protect.rules.cmd-injection-semantic-chained-commands.mode",
            "protect.rules.method-tampering.mode",
            "protect.rules.path-traversal.mode",
            "protect.rules.path-traversal-semantic-file-security-bypass.mode",
            "protect.rules.reflected-xss.mode",
            "protect.rules.sql-injection.mode",
            "protect.rules.sql-injection-semantic-chaining.mode",
            "protect.rules.sql-injection-semantic-dangerous-functions.mode",
            "protect.rules.sql-injection-semantic-suspicious-unions.mode",
            "protect.rules.sql-injection-semantic-tautologies.mode",
            "protect.rules.untrusted-deserialization.mode",
            "protect.rules.xxe.mode",
            "protect.rules.unsafe-file-upload.mode",
            "protect.rules.csrf.mode"
        };

        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // App setting keys are tried first and need appSettings. The two sets share no key, so
            // a feature key such as protect.rules.xxe.mode with null appSettings falls through and
            // ends with false and a null value.
            if (s_featureKeysList.Contains(name) && appSettings != null)
            {
                return TeamServerValueMapper.GetDataValue(name, appSettings, out value);
            }

            // Bound keys are read from features: protect.enable, for example, goes to the mapper
            // whenever features is non-null, and the mapper's own result decides true or false.
            if (s_boundToredKeysList.Contains(name) && features != null)
            {
                return TeamServerValueMapper.GetDataValue(name, features, out value);
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Lists every key this provider can answer, whether or not features or app settings are
        /// present yet.
        /// </summary>
        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach( var value in s_boundToredKeysList )
            {
                configKeys.Add(value);
            }

            foreach (var value in s_featureKeysList)
            {
                configKeys.Add(value);
            }
        }

        public void StartMonitoringForChanges()
        {

        }

        /// <summary>
        /// This is an explicit implementation, so it can only be called through an IConfigProvider
        /// reference, as PrioritizedConfigProvider does.
        /// </summary>
        void IConfigProvider.CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            if (!Features.Equals(currentFeatures, newFeatures))
            {
                List<string> changes = new List<string>();

                // IdentifyChangedKeys fills the list by comparing the two feature sets. The event
                // carries newFeatures, which a handler can pass back to GetValue to read the
                // updated values.
                currentFeatures.IdentifyChangedKeys(newFeatures, changes);
                if( changes.Count > 0 && ConfigChanged != null )
                {
                    ConfigChanged(this, new ConfigValuesChangedEventArgs(changes, newFeatures));
                }
            }
        }

        /// <summary>
        /// Does nothing, so a change to one of the app setting keys raises no event from this
        /// provider.
        /// </summary>
        void IConfigProvider.CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
        }

        public void UpdateConfig(SerializableDictionary<string,string> values)
        {
            // No-op
        }

        /// <summary>
        /// Values come only from features and app settings, so outside updates are ignored and the
        /// version stays 0.
        /// </summary>
        public int GetConfigVersion()
        {
            return 0;
        }
    }
}
