using System.Linq;

namespace DalteNo.Config
{
    /// <summary>
    /// Key names of custom configuration properties. Each is a dotted "Telrario." name and is
    /// matched as the exact string, so changing a value breaks existing configuration files.
    /// </summary>
    public static class CustomProperty
    {
        /// <summary>
        /// Telrario 64-bit profiler location
        /// </summary>
        public const string Profiler64Path = "Telrario.Profiler64Path";

        /// <summary>
        /// Telrario x86 profiler location
        /// </summary>
        public const string Profiler32Path = "Telrario.Profiler32Path";

        /// <summary>
        /// Location of the assembly being used as Defend rules
        /// </summary>
        public const string DefendRulesEmbeddedAssembly = "Telrario.Defend.Rules.EmbeddedAssembly";

        /// <summary>
        /// Values to use for Bad Bot blocking, only if they differ from server settings
        /// </summary>
        public const string BadBotsPatternOverride = "Telrario.Defend.BotBlocking.Patterns";

        //SQL Injection
        /// <summary>
        /// Values to use for common SQL Injection regex
        /// </summary>
        public const string SqlInjectionPatternOverride = "Telrario.Defend.SqlInjection.Patterns";

        /// <summary>
        /// Values to use for common SQL Injection keywords
        /// </summary>
        public const string SqlInjectionKeywordsOverride = "Telrario.Defend.SqlInjection.Keywords";

        /// <summary>
        /// Value to use for minimum matches to disable SQL Injection rule
        /// </summary>
        public const string SqlInjectionDisableThreshold = "Telrario.Defend.SqlInjection.Threshold";

        //XSS
        /// <summary>
        /// Values to use for common XSS regex
        /// </summary>
        public const string XssPatternOverride = "Telrario.Defend.Xss.Patterns";

        /// <summary>
        /// Values to use for common XSS keywords
        /// </summary>
        public const string XssKeywordsOverride = "Telrario.Defend.Xss.Keywords";

        /// <summary>
        /// Value to use for minimum matches to disable XSS rule
        /// </summary>
        public const string XssDisableThreshold = "Telrario.Defend.Xss.Threshold";

        //CMD Injection
        /// <summary>
        /// Values to use for common command injection regex
        /// </summary>
        public const string CmdInjectionPatternOverride = "Telrario.Defend.Cmdinjection.Patterns";

        /// <summary>
        /// Values to use for common command injection keywords
        /// </summary>
        public const string CmdInjectionKeywordsOverride = "Telrario.Defend.CmdInjection.Keywords";

        /// <summary>
        /// Value to use for minimum matches to disable command injection rule
        /// </summary>
        public const string CmdInjectionDisableThreshold = "Telrario.Defend.CmdInjection.Threshold";

        //For Path Traversal
        /// <summary>
        /// Values to use for common sensitive path regex
        /// </summary>
        public const string PathTraversalPatternOverride = "Telrario.Defend.PathTraversal.Patterns";

        /// <summary>
        /// Values to use for common sensitive path keywords
        /// </summary>
        public const string PathTraversalKeywordsOverride = "Telrario.Defend.PathTraversal.Keywords";

        /// <summary>
        /// Value to use for minimum matches to disable sensitive path rule
        /// </summary>
        public const string PathTraversalDisableThreshold = "Telrario.Defend.PathTraversal.Threshold";

        //Enables or disables sink analysis cache
        public const string EnableDefendSinks = "Telrario.Defend.Sinks";

        /// <summary>
        /// Turns the Defend analysis cache on or off; it is separate from the sinks switch above.
        /// </summary>
        public const string EnableAnalysisCache = "Telrario.Defend.AnalysisCache";

        //library summaries
        public const string LibraryActivityIntervalTime = "Telrario.Inventory.Interval";

        //potential controls
        public const string PotentialControlIntervalTime = "Telrario.Assess.PotentialControls.Interval";

        //remote status summaries
        public const string RemoteStatusIntervalTime = "Telrario.Inventory.Remote.Interval";

        /// <summary>
        /// Is the injected assembly in the context of a unit test
        /// </summary>
        public const string IsUnitTestContext = "Telrario.IsUnitTestContext";

        /// <summary>
        /// Should the agent log out the config values
        /// </summary>
        public const string LogConfigValues = "Telrario.LogConfigValues";
    }
}
