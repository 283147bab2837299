namespace DalteNo.Policy.Dataflow
{
    /// <summary>
    /// Defines requirements for matching en event trigger.
    /// </summary>
    public enum PatternConnector
    {
        /// <summary>
        /// Both the incoming and outgoing events must happen.
        /// </summary>
        AndConnector,

        /// <summary>
        /// Either the incoming event or the outgoing event must happen.
        /// </summary>
        OrConnector
    }
}
