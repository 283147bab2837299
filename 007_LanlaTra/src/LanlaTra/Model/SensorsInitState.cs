using LanlaTra.Instrumentation.Actions;

namespace LanlaTra.Model
{
    public class SensorsInitState
    {
        /// <summary>
        /// true indicates that the sensors isn't enabled for this web application and we
        /// should make this decision early.
        /// </summary>
        public bool ShouldIgnoreApplication { get; set; }

        /// <summary>
        /// Header checking is on unless initialization turns it off.
        /// </summary>
        public bool IsHeaderCheckingEnabled { get; set; } = true;

        /// <summary>
        /// Null until initialization assigns a map.
        /// </summary>
        public RuleActionMap RuleActionMap { get; set; }
    }
}
