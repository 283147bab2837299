using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using System;
using System.Collections.Generic;

namespace GalveLor
{
    public class FileAnalysisSettings
    {
        public FileAnalysisSettings(Config config, Features serverSettings, AppCreationSettings appSettings)
        {
            AssessmentEnabled = config.GetBoolValue("assess.enable", serverSettings);
            InventoryEnabled = config.GetBoolValue("inventory.enable", serverSettings);
            // Disabled rules from local configuration win over server-sent app settings, and are
            // used only when non-empty.
            var disabledRulesFromConfig = config.GetStringArrayValue("assess.disabled_rules", null);
            if (disabledRulesFromConfig?.Length > 0)
            {
                DisabledRules = new List<string>(disabledRulesFromConfig);
            }
            else if (appSettings?.Assess?.DisabledRules != null)
            {
                DisabledRules = appSettings.Assess.DisabledRules;
            }
            else
            {
                DisabledRules = new List<string>();
            }
        }

        /// <summary>
        /// This constructor leaves DisabledRules null, which IsRuleDisabled treats as no rule
        /// disabled.
        /// </summary>
        public FileAnalysisSettings(bool assessEnabled, bool inventoryEnabled)
        {
            AssessmentEnabled = assessEnabled;
            InventoryEnabled = inventoryEnabled;
        }

        /// <summary>
        /// Physical file path of the application
        /// </summary>
        public string PhysicalPath { get; set; }

        /// <summary>
        /// Virtual file path of the application. This will be a part of the 
        /// parent virtual file path.
        /// </summary>
        public string VirtualPath { get; set; }

        /// <summary>
        /// The physical file path of all applications managed by this server. This
        /// is used to determine sub application directories (path's that exist within the
        /// 'appPhysicalPath'
        /// </summary>
        public List<string> ServerAppPaths { get; set; }

        /// <summary>
        /// Vulnerability analysis enabled
        /// </summary>
        public bool AssessmentEnabled { get; private set; }

        /// <summary>
        /// Client site framework inventory enabled
        /// </summary>
        public bool InventoryEnabled { get; private set; }

        /// <summary>
        /// Determines if analysis should be performed.
        /// </summary>
        public bool ShouldBeAnalyzed { get; set; }

        /// <summary>
        /// True when the application is hosted by IIS Express.
        /// </summary>
        public bool IsIISExpress { get; set; }

        /// <summary>
        /// Rule ids that have been disabled for this application.
        /// </summary>
        public List<string> DisabledRules { get; set; }

        public Version FrameworkVersion { get; set; }

        /// <summary>
        /// Rule ids are compared exactly and case-sensitively.
        /// </summary>
        public bool IsRuleDisabled(string ruleName)
        {
            if (DisabledRules == null) return false;
            return DisabledRules.Contains(ruleName);
        }
    }
}
