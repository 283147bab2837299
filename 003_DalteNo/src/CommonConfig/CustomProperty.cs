namespace DalteNo.CommonConfig
{
    using DalteNo.Configurations;

    /// <summary>
    /// The string values are configuration key names. Changing one breaks lookups of any setting
    /// already stored under the old name.
    /// </summary>
    [ConfigurationKeysDefinition]
    public static class CustomProperty
    {
        /// <summary>
        /// Key names for the 64-bit and 32-bit profiler paths.
        /// </summary>
        public const string Profiler64Path = "Telrario.Profiler64Path";

        public const string Profiler32Path = "Telrario.Profiler32Path";

        /// <summary>
        /// Key for overriding the bot blocking patterns.
        /// </summary>
        public const string BadBotsPatternOverride = "Telrario.Defend.BotBlocking.Patterns";

        // Rule by rule pattern server-side configuration
        // By sending 'Telrario.Defend.Xss.Patterns' with the attack config
        // We can override the patterns used for each xss attack with our custom ones
        public const string XssPatternOverride = "Telrario.Defend.Xss.Patterns";

        // Similar pattern to the section above, but will always be set, so we
        // can determine which rasp rules we should enable/disable
        public const string XssKeywordsOverride = "Telrario.Defend.Xss.Keywords";

        // XSS protection rule blocks over-matched location and seems generally over-matched across the app.
        // This is to allow for overriding XSS protection in cases where threshold doesn't mean anything
        public const string XssDisableThreshold = "Telrario.Defend.Xss.Threshold";

        // Config key to enable defend sinks and their done state
        // This is used to toggle protection rules done at defend sinks
        public const string EnableDefendSinks = "Telrario.Defend.Sinks";

        /// <summary>
        /// The three interval keys follow; each one names a timer setting for its feature.
        /// </summary>
        public const string LibraryActivityIntervalTime = "Telrario.Inventory.Interval";

        public const string PotentialControlIntervalTime = "Telrario.Assess.PotentialControls.Interval";

        public const string RemoteStatusIntervalTime = "Telrario.Inventory.Remote.Interval";

        // Enable junit/nunit testing
        // This is used to determine if the test is run in unit test context
        // to avoid server config overriding local test config.
        public const string IsUnitTestContext = "Telrario.IsUnitTestContext";

        // Dump config sent over from TeamServer
        public const string LogConfigValues = "Telrario.LogConfigValues";

        // Set the install container class
        public const string InstrumentationContainerClass = "Telrario.InstrumentationContainerClass";
    }
}
