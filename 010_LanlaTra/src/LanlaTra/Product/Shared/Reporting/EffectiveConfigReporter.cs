/*
 * Reports the agent's effective configuration to the team server: it turns the configuration's
 * EffectiveConfigData into an AgentEffectiveConfigReport and enqueues a send command. Start works
 * out the enabled flag from three enable keys, subscribes to configuration changes and sends a
 * first report. Each later change re-reads the flag if one of those keys changed, then reports
 * again. Nothing is reported while the flag is false, and any exception while building or
 * enqueuing is logged as a warning instead of being rethrown.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Services;
using SendEffectiveConfigCommand = Telrario.TeamServer.Services.Commands.SendEffectiveConfig.Command;
using System;
using System.Linq;

namespace LanlaTra.Product.Shared.Reporting
{
    public class EffectiveConfigReporter : IEffectiveConfigReporter
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("EffectiveConfigReporter");

        private readonly IConfiguration _config;
        private readonly ITeamServerService _teamServerService;
        private readonly SensorsApplicationInfo _appInfo;
        private readonly IRequestServerInfo _serverInfo;
        private readonly IAgentLangUtil _agentLangUtil;
        /// <summary>
        /// True when any of assess.enable, protect.enable or inventory.enable is true. Start and
        /// OnConfigChanged write it, and SendEffectiveConfig reads it before doing anything else.
        /// </summary>
        private bool _isEnabled;

        public EffectiveConfigReporter(IConfiguration config, ITeamServerService teamServerService,
            ISensorsEnvironment sensorsEnvironment, IAgentLangUtil agentLangUtil)
        {
            _config = config;
            _teamServerService = teamServerService;
            _appInfo = sensorsEnvironment.AppInfo;
            _serverInfo = sensorsEnvironment.ServerInfo;
            _agentLangUtil = agentLangUtil;
        }

        public void Start()
        {
            // The flag has to be set before the first send below, because SendEffectiveConfig
            // checks it first. For example, assess false and protect true gives enabled.
            _isEnabled = _config.GetBoolValue("assess.enable") ||
                         _config.GetBoolValue("protect.enable") ||
                         _config.GetBoolValue("inventory.enable");
            // Subscribing happens before the first send, so later changes also produce reports.
            // Each call to Start adds one more handler.
            _config.ConfigChanged += OnConfigChanged;
            SendEffectiveConfig();
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // The flag is re-read only when an enable key changed. Other changes keep the cached
            // flag but still trigger a report.
            bool changeRelatedToEnableStatus = e.ChangedContainsAny("assess.enable", "inventory.enable", "protect.enable");
            if (changeRelatedToEnableStatus)
            {
                _isEnabled = _config.GetBoolValue("assess.enable") ||
                             _config.GetBoolValue("protect.enable") ||
                             _config.GetBoolValue("inventory.enable");
            }

            // A change that turns all three enable keys off sets the flag to false first, so this
            // call logs the skip and sends nothing.
            SendEffectiveConfig();
        }

        private void SendEffectiveConfig()
        {
            if (!_isEnabled)
            {
                Logger.Trace("Skipping reporting of effective config data because the agent is not enabled.");
                return;
            }

            // A failure anywhere in building the report, including an unknown source from
            // GetSourceName, drops the whole report. It is logged here and does not reach Start or
            // the config-change event.
            try
            {
                AgentEffectiveConfigReport effectiveConfig = CreateTeamServerEffectiveConfig(_config.GetEffectiveConfig());
                // The command pairs the server's name, path and type and the agent language with
                // the app name and virtual path, so the report is tied to this server and
                // application.
                SendEffectiveConfigCommand effectiveConfigCommand = new SendEffectiveConfigCommand(_serverInfo.ServerName, _serverInfo.ServerPath, _serverInfo.ServerType,
                    _agentLangUtil.GetAgentLanguage(), _appInfo.AppName, _appInfo.VirtualPath, effectiveConfig);
                Logger.Debug(() => $"Enqueuing effective config message for server: {_serverInfo.ServerPath}, app: {_appInfo.PhysicalPath}.");
                _teamServerService.EnqueueCommand(effectiveConfigCommand);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "An exception was thrown attempting to report effective config data.");
            }
        }

        /// <summary>
        /// Each source dictionary is flattened to a list of its values, and the keys are dropped.
        /// Only the effective values keep a Source. Environment variables and UI properties become
        /// plain settings. The creation time is taken in UTC when the report is built.
        /// </summary>
        private static AgentEffectiveConfigReport CreateTeamServerEffectiveConfig(EffectiveConfigData effectiveConfig)
        {
            return new AgentEffectiveConfigReport()
            {
                ReportCreationTime = DateTime.UtcNow,
                EffectiveConfigData = new AgentEffectiveConfigData()
                {
                    Status = effectiveConfig.Status,
                    EffectiveConfig = effectiveConfig.EffectiveConfigValues.Select(x => CreateTeamServerConfigValue(x.Value)).ToList(),
                    UserConfigurationFiles = effectiveConfig.UserConfigFiles.Select(x => CreateTeamServerConfigFile(x.Value)).ToList(),
                    EnvironmentVariables = effectiveConfig.EnvironmentConfigValues.Select(x => CreateTeamServerConfigSetting(x.Value)).ToList(),
                    TelrarioUiProperties = effectiveConfig.TeamServerConfigValues.Select(x => CreateTeamServerConfigSetting(x.Value)).ToList()
                }
            };
        }
        /// <summary>
        /// Carries the file path together with that file's settings, each one mapped without a
        /// source.
        /// </summary>
        private static AgentEffectiveConfigFile CreateTeamServerConfigFile(EffectiveConfigFile value)
        {
            return new AgentEffectiveConfigFile()
            {
                Path = value.FilePath,
                Values = value.Values.Select(x => CreateTeamServerConfigSetting(x.Value)).ToList()
            };
        }

        private static AgentEffectiveConfigSetting CreateTeamServerConfigSetting(EffectiveConfigValue value)
        {
            return new AgentEffectiveConfigSetting
            {
                CanonicalName = value.CanonicalName,
                Name = value.Name,
                Value = value.Value
            };
        }
        /// <summary>
        /// Same fields as a setting, plus the Source turned into a string label by GetSourceName.
        /// </summary>
        private static AgentEffectiveConfigValue CreateTeamServerConfigValue(EffectiveConfigValue value)
        {
            return new AgentEffectiveConfigValue
            {
                CanonicalName = value.CanonicalName,
                Name = value.Name,
                Value = value.Value,
                Source = GetSourceName(value.Source),
            };
        }
        /// <summary>
        /// Maps each supported enum member to an upper-case label, for example CommandLine gives
        /// "COMMAND_LINE". Any other value throws, and that exception is caught in
        /// SendEffectiveConfig.
        /// </summary>
        private static string GetSourceName(EffectiveConfigSource source)
        {
            switch (source)
            {
                case EffectiveConfigSource.CorporateRule: return "CORPORATE_RULE";
                case EffectiveConfigSource.CommandLine: return "COMMAND_LINE";
                case EffectiveConfigSource.JavaSystemProperty: return "JAVA_SYSTEM_PROPERTY";
                case EffectiveConfigSource.EnvironmentVariable: return "ENVIRONMENT_VARIABLE";
                case EffectiveConfigSource.AppConfigurationFile: return "APP_CONFIGURATION_FILE";
                case EffectiveConfigSource.UserConfigurationFile: return "USER_CONFIGURATION_FILE";
                case EffectiveConfigSource.TelrarioUi: return "TELRARIO_UI";
                case EffectiveConfigSource.DefaultValue: return "DEFAULT_VALUE";
                default: throw new Exception($"'{source}' is not a supported value for config sources.");
            }
        }
    }
}
