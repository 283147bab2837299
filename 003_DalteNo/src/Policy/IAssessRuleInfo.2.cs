namespace DalteNo.Policy
{
    /// <summary>
    /// Describes one Assess rule. The event type appears both as an enum and as a separate text
    /// form, so the two must be kept consistent.
    /// </summary>
    public interface IAssessRuleInfo
    {
        /// <summary>
        /// The full signature of the method being acted on
        /// </summary>
        string MethodSignature { get; }

        /// <summary>
        /// The event type being traced by this rule
        /// </summary>
        SensorEventType AssessEventType { get; }

        /// <summary>
        /// A textual form of the event type
        /// </summary>
        string AssessEventTypeDescription { get; }

        /// <summary>
        /// Defines where data is coming from
        /// </summary>
        string AssessSourceDescription { get; }

        /// <summary>
        /// Defines where data is going to
        /// </summary>
        string AssessTargetDescription { get; }
    }
}
