/*
 * Builds a key-value configuration from a few hardcoded defaults, overlaid first by application
 * settings and then by environment variables, each looked up under a prefixed name derived from a
 * fixed list of overridable keys. A separate record tracks which keys were supplied externally
 * rather than defaulted. All loading happens in the constructor; later OverrideConfigValue calls
 * change values but not that record.
 */
using DalteNo.Config;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace DalteNo.Azure
{
    public class AzureDefaultConfigValues : BaseConfigValues
    {
        private Dictionary<string, string> _values;
        /// <summary>
        /// Marks keys found in app settings or environment variables; hardcoded defaults are not
        /// recorded, so HasValueForSetting reports false for them.
        /// </summary>
        private Dictionary<string, bool> _keysWithValue = new Dictionary<string, bool>();

        private readonly string[] overridableSettings = new string[] {
            //Connection
            "TeamServerApiKey",
            "TeamServerServiceKey",
            "TeamServerUrl",
            "TeamServerUserName",

            //Logging
            "LogLevel",
            "LogDetailedFindings",
            "ShouldLogMethodSignatures",
            "ShouldLogModifiedIL",

            //stack traces
            "StackTraceConfig",
            "CacheStackTraces",

            //thread analysis
            "ThreadAnalysis",

            //instrumentation optimization
            "EnableInstrumentationOptimizations",

            //server settings
            "ServerName",
            "ServerTags",
            "ServerEnvironment",
            "Telrario.AppVersion",
            "Telrario.AppGroup",
            "ShouldConnectToTeamServer",

            //Connections
            "ForceAssessmentMode",
            "ForceDefendMode",
            //Logging
            "Telrario.Assess.Log.HeaderFindings"
        };

        public AzureDefaultConfigValues() : base()
        {
            // Must be created before the loops below, which write into it through
            // OverrideConfigValue.
            _values = new Dictionary<string, string>()
            {
                { "ServerEnvironment", "QA" },

                { "EnableInstrumentationOptimizations", "true" },
                { "ThreadAnalysis", "web" }
            };

            // App settings
            foreach (var key in overridableSettings)
            {
                // A configuration read error skips only the current key and keeps its default.
                try
                {
                    // Keys already carrying the "Telrario." prefix are used as is, so
                    // "Telrario.AppVersion" is not read as "Telrario.Telrario.AppVersion".
                    string appSettingKey = key.StartsWith("Telrario.") ? key : string.Format("Telrario.{0}", key);
                    string value = ConfigurationManager.AppSettings[appSettingKey];

                    // Missing or empty settings leave the default in place, so ServerEnvironment
                    // stays QA.
                    if (!string.IsNullOrEmpty(value))
                    {
                        OverrideConfigValue(key, value);
                        // Add is safe here because each listed key appears once, so this pass
                        // never sees a key twice.
                        _keysWithValue.Add(key, true);
                    }
                }
                catch (ConfigurationErrorsException)
                {
                }
            }

            // Environment variables
            foreach (var key in overridableSettings)
            {
                // Environment names use an underscore prefix, so "Telrario.AppGroup" becomes
                // "TELRARIO_AppGroup" and "LogLevel" becomes "TELRARIO_LogLevel".
                string environVarKey = key.StartsWith("Telrario.") ? key.Replace("Telrario.", "TELRARIO_") : string.Format("TELRARIO_{0}", key);
                var value = Environment.GetEnvironmentVariable(environVarKey);

                if (!String.IsNullOrEmpty(value))
                {
                    OverrideConfigValue(key, value);
                    // The indexer is needed because the app-settings pass may already have added
                    // the key; running second lets an environment variable replace an app setting
                    // for the same key.
                    _keysWithValue[key] = true;
                }
            }
        }

        public override ConfigComparison Compare(BaseConfigValues configValues)
        {
            throw new NotImplementedException();
        }

        public override string GetConfigValue(string keyName)
        {
            string value = null;
            if (_values.TryGetValue(keyName, out value))
            {
                return value;
            }
            // Unknown keys yield an empty string rather than null.
            return string.Empty;
        }

        public override void OverrideConfigValue(string key, string value)
        {
            _values[key] = value;
        }

        public override bool HasValueForSetting(string name)
        {
            return _keysWithValue.ContainsKey(name);
        }

    }
}
