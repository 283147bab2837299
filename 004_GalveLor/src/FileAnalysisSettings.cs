using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalveLor
{
    /// <summary>
    /// Holds the switches, paths and disabled rule names that drive one analysis pass over an
    /// application's config files.
    /// </summary>
    public class FileAnalysisSettings
    {
        /// <summary>
        /// Flags are read through the server feature settings, while the disabled list is read with
        /// the application creation settings, so the two can come from different scopes.
        /// </summary>
        public FileAnalysisSettings(IConfig config, Features serverSettings, AppCreationSettings appSettings)
        {
            #region Assessment Flags
            AssessmentEnabled = config.GetBoolValue("assess.enable", serverSettings);
            InventoryEnabled = config.GetBoolValue("inventory.enable", serverSettings);
            #endregion Assessment Flags

            #region Disabled Rules
            var disabledRules = config.GetStringArrayValue("assess.disabled_rules", null, appSettings);

            // A null or empty array yields an empty list, so DisabledRules is never null after
            // this constructor.
            DisabledRules = disabledRules != null && disabledRules.Length != 0 ?
                            DisabledRules = new List<string>(disabledRules) :
                            new List<string>();
            #endregion Disabled rules
        }

        /// <summary>
        /// This constructor sets the Assessment and Inventory Telrario Analysis.
        /// </summary>
        /// <param name="assessEnabled">Assessment is a paid feature. This flag will represent whether it is enabled</param>
        /// <param name="inventoryEnabled">Inventory is an internal telrario feature used to update teamserver. This will represent whether it is enabled</param>
        public FileAnalysisSettings(bool assessEnabled, bool inventoryEnabled)
        {
            // This constructor leaves DisabledRules null; IsRuleDisabled and GatherDisabledRules
            // both tolerate that.
            AssessmentEnabled = assessEnabled;
            InventoryEnabled = inventoryEnabled;
        }

        #region Properties

        /// <summary>
        /// This property refers to the physical path of the application being analyzed.
        /// <para>Example - "c:\inetpub\wwwroot\Yoda".</para>
        /// </summary>
        public string PhysicalPath { get; set; }

        /// <summary>
        /// This property refers to the virtual path of the application being analyzed.
        /// <para>Example - "/Yoda".</para>
        /// </summary>
        public string VirtualPath { get; set; }

        /// <summary>
        /// This property refers to the physical paths of subapplications within the application being analyzed.
        /// <para>Example - {"/Yoda/Yoda2", "/Yoda/Yoda2/Yoda3"}</para>
        /// </summary>
        public List<string> ServerAppPaths { get; set; }

        /// <summary>
        /// This flag represents if Assessment Settings is enabled. This is a Telrario-paid feature.
        /// </summary>
        public bool AssessmentEnabled { get; private set; }

        /// <summary>
        /// This flag represents if Inventory Settings is enabled. This is an internal Telrario feature.
        /// </summary>
        public bool InventoryEnabled { get; private set; }

        /// <summary>
        /// This flag is set from a call to our .NET API to check if the file should be analyzed.
        /// </summary>
        public bool ShouldBeAnalyzed { get; set; }

        /// <summary>
        /// This flag tells Telrario if we are in an IIS-Express scenario.
        /// </summary>
        public bool IsIISExpress { get; set; }

        /// <summary>
        /// The names of the rules to be disabled on this server.
        /// </summary>
        public List<string> DisabledRules { get; set; }

        /// <summary>
        /// This is the version of .NET Framework being used.
        /// </summary>
        public Version FrameworkVersion { get; set; }
        #endregion Properties

        /// <summary>
        /// This method takes in a rule name and returns whether it should be disabled or not
        /// </summary>
        /// <param name="ruleName">The rule to check for</param>
        public bool IsRuleDisabled(string ruleName)
        {
            // Settings built with the flags-only constructor have no list, which means nothing is
            // disabled.
            if (DisabledRules == null)
            {
                return false;
            }
            // Matching is exact and case-sensitive, so a rule name must be given in the same case
            // as the rule's Name.
            return DisabledRules.Contains(ruleName);
        }
    }
}
