using System;
using System.Collections.Generic;

namespace DalteNo.Config
{
    /// <summary>
    /// These are all of the config elements that CLR2 plugin is aware of.
    /// </summary>
    public class SensorConfig
	{
        private IConfigSource _source = null;
        /// <summary>
        /// Sensor Config
        /// </summary>
        /// <param name="source"></param>
        public SensorConfig(IConfigSource source)
        {
            _source = source;
            // The handler subscribes for the life of the source and is never removed, so this
            // object lives as long as the source does.
            _source.ConfigChanged += ConfigValuesChanged;
        }

        private void ConfigValuesChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            foreach (var key in e.ChangedValueKeys)
            {
                // The version is bumped at most once per change event, however many updatable keys
                // changed.
                if (ConfigConstants.AppSettings.SensorSettingsThatCanBeUpdated.Contains(key))
                {
                    ConfigVersion++;
                    return;
                }
            }
        }

        /// <summary>
        /// Gets the version of teh sensor config.
        /// Continually incremented everytime a sensor config setting is changed
        /// </summary>
        public int ConfigVersion { get; private set; }

        /// <summary>
        /// Gets whether or not the Profiler should always log and merely return the ICorProfiler for the "correct"
        /// profiler (e.g., DBG vs REL), overriding the objects returned from CLR.  By default this feature is disabled.
        /// This flag was added related to client race conditions in their application where their application was
        /// loaded before CLR and returned the wrong profiler when the Telrario profiler is in the Debug directory.
        /// </summary>
        public bool OverrideExistingProfiler { get { return _source.Values.GetAppSetting("OverrideExistingProfiler", false); } }

        /// <summary>
        /// Gets whether or not the agent will define code-level traces for the sake of Assessing
        /// </summary>
        public bool SupportsAssess { get { return true; } }

		/// <summary>
		/// Gets whether or not the agent will define code-level traces for the sake of Defending
		/// </summary>
		public bool SupportsProtect { get { return true; } }

        /// <summary>
        /// Gets whether or not to invovle of internal CLR2 code cloning plugin.
        /// </summary>
        public bool Clr2Enabled { get { return _source.Values.GetAppSetting("Clr2Enabled", true); } }

        /// <summary>
        /// Gets whether or not to invovle of Route Discovery
        /// </summary>
        public bool RouteDiscoveryEnabled { get { return _source.Values.GetAppSetting("RouteDiscoveryEnabled", true); } }

        /// <summary>
        /// Gets whether or not to disregard rule-defined support for assessment of modules and force assessment capabilities on
        /// </summary>
        public bool ForceAssessmentMode { get { return _source.Values.GetAppSetting("ForceAssessmentMode", false); } }

        /// <summary>
        /// Gets whether or not to disregard rule-defined support for defend capabilities of modules and force defend capabilities on
        /// </summary>
        public bool ForceDefendMode { get { return _source.Values.GetAppSetting("ForceDefendMode", false); } }

        /// <summary>
        /// Whitelisted regex of response modules
        /// </summary>
        public string ResponseModuleWhitelist { get { return _source.Values.GetAppSetting("ResponseUrlWhitelistRegex"); } }

        /// <summary>
        /// Indicator of whether sampling is on or not
        /// </summary>
        public bool SamplingEnabled { get { return _source.Values.GetAppSetting("SamplingEnabled", false); } }

        /// <summary>
        /// The sampling baseline is the number of requests that is independently collected from the sampling frequency.
        /// </summary>
        public int SamplingBaseline { get { return _source.Values.GetAppSetting("SamplingBaseline", 5); } }

        /// <summary>
        /// The frequency in seconds of when to sample routes for the sampling window (in seconds)
        /// </summary>
        public int SamplingFrequency { get { return _source.Values.GetAppSetting("SamplingFrequency", 5); } }

        /// <summary>
        /// How long in seconds of the history should be considered for sampling
        /// </summary>
        public int SamplingWindow { get { return _source.Values.GetAppSetting("SamplingWindow", 180); } }

        /// <summary>
        /// Flag that indicates whether or not we cache the stack traces.
        /// Stack trace caching reduces the overhead of agent when false and conserves the memory.
        /// </summary>
        public bool ShouldCacheStackTraces { get { return _source.Values.GetAppSetting("CacheStackTraces", true); } }

        /// <summary>
        /// Indicates whether performance data should be collected (and sent to TeamServer)
        /// </summary>
        public bool ShouldCollectPerformanceData { get { return _source.Values.GetAppSetting("CollectPerformanceData", false); } }

        /// <summary>
        /// Indicates whether or not to log the methods and signatures to patch IL when CLR2 changes the method.
        /// See Patch_Directives.xml loggingType="Methods"
        /// </summary>
        public bool ShouldLogMethodSignatures { get { return _source.Values.GetAppSetting("ShouldLogMethodSignatures", false); } }

        /// <summary>
        /// Indicates whether or not to log the methods patched in IL to profiler.log and write spill files in patching-spill directory.
        /// See Patch_Directives.xml loggingType="ModifiedIL"
        /// </summary>
        public bool ShouldLogModifiedIL { get { return _source.Values.GetAppSetting("ShouldLogModifiedIL", false); } }

        /// <summary>
        /// Indicates whether or not to log the tag ranges of methods patched in IL to profiler.log.
        /// See Patch_Directives.xml loggingType="TagRanges"
        /// </summary>
        public bool ShouldLogTagRanges { get { return _source.Values.GetAppSetting("ShouldLogTagRanges", false); } }


        /// <summary>
        /// Indicates whether we should use our instrumentation optimizations for CLR2
        /// </summary>
        public bool EnableInstrumentationOptimizations { get { return _source.Values.GetAppSetting("EnableInstrumentationOptimizations", true); } }

        /// <summary>
        /// Indicates whether the agent should attempt to detect when methods that are security controls are being called (Experimental)
        /// </summary>
        public bool DetectPotentialSecurityControls { get { return _source.Values.GetAppSetting("DetectPotentialSecurityControls", true); } }

        /// <summary>
        /// Disables internal use only.  For testing. This is a hidden config and is not documented.
        /// Resulting in modified IL to remove all nested methods.
        /// </summary>
        public bool DisableJitInlining { get { return _source.Values.GetAppSetting("DisableJitInlining", false); } }

        private static StackTraceConfiguration ParseStackConfigSetting(string setting)
        {
            // A null value or any unknown value falls back to Full; "all", "some" and "none" are
            // accepted as aliases.
            if (setting == null) { return StackTraceConfiguration.Full; }
            switch (setting.ToLower())
            {
                case "all": return StackTraceConfiguration.Full;
                case "full": return StackTraceConfiguration.Full;
                case "some": return StackTraceConfiguration.Limited;
                case "limited": return StackTraceConfiguration.Limited;
                case "none": return StackTraceConfiguration.Minimal;
                case "minimal": return StackTraceConfiguration.Minimal;
                default: return StackTraceConfiguration.Full;
            }
        }

        /// <summary>
        /// Configure how stack traces are captured by the agent and transmitted to Team Server
        /// </summary>
        public StackTraceConfiguration StackTrace { get { return ParseStackConfigSetting(_source.Values.GetAppSetting("StackTraceConfig", "full")); } }
        public AssessEventDetail AssessEventDetail
        {
            get
            {
                var setting = _source.Values.GetAppSetting("AssessEventDetail", "minimal");
                return ParseAssessEventDetailSetting(setting);
            }
        }

        private AssessEventDetail ParseAssessEventDetailSetting(string setting)
        {
            // Everything except "full", ignoring case, falls back to Minimal.
            if (setting == null) { return DalteNo.Config.AssessEventDetail.Minimal; }
            switch (setting.ToLower())
            {
                case "full": return DalteNo.Config.AssessEventDetail.Full;
                case "minimal": return DalteNo.Config.AssessEventDetail.Minimal;
                default: return DalteNo.Config.AssessEventDetail.Minimal;
            }
        }

        /// <summary>
        /// Configure how thread stack traces are captured by the agent and transmitted to Team Server
        /// </summary>
        
        public Policy.ThreadAnalysis ThreadAnalysis { get { return ParseThreadAnalysisSetting(_source.Values.GetAppSetting("ThreadAnalysis", "full")); } }

        private static Policy.ThreadAnalysis ParseThreadAnalysisSetting(string setting)
        {
            Policy.ThreadAnalysis ret = Policy.ThreadAnalysis.Full;
            // Only "web", ignoring case, selects Web; null or any other value gives Full.
            if (String.Compare(setting, "web", StringComparison.OrdinalIgnoreCase) == 0)
                ret = Policy.ThreadAnalysis.Web;
            return ret;
        }
    }
}
