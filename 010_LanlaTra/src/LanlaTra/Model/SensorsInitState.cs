using LanlaTra.Instrumentation.Actions;

namespace LanlaTra.Model
{
    /// <summary>
    /// Settings gathered at start-up; header checking is on unless something turns it off, and the
    /// rule action map starts as null.
    /// </summary>
    public class SensorsInitState
    {
        /// <summary>
        /// Indicates that the current application is ignored by one of the ignore rules
        /// </summary>
        public bool ShouldIgnoreApplication { get; set; }
        /// <summary>
        /// Indicates if Header checking is enabled
        /// </summary>
        public bool IsHeaderCheckingEnabled { get; set; } = true;
        /// <summary>
        /// The map of which actions are associated with matching rules
        /// </summary>
        public RuleActionMap RuleActionMap { get; set; }
    }
}
