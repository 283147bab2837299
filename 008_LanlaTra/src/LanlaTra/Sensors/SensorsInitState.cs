using LanlaTra.Actions;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// This class provides some loose encapulsation for the state that is determined at initialization time of the agent
    /// </summary>
    public class SensorsInitState
    {
        /// <summary>
        /// Gets or sets whether or not the settings on the agent indicate that all sensors should be disabled for the
        /// current application
        /// </summary>
        public bool ShouldIgnoreApplication { get; set; }

        /// <summary>
        /// Gets or sets whether also check the headers/cookie names in certain locations
        /// </summary>
        public bool IsHeaderCheckingEnabled { get; set; } = true;

        /// <summary>
        /// Gets or sets the action map that will be given to sensors when they trigger
        /// </summary>
        public RuleActionMap RuleActionMap { get; set; }
    }
}
