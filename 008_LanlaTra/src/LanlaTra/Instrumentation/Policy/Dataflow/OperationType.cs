namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    /// <summary>
    /// The type of string operation being performed.
    /// </summary>
    public enum OperationType
    {
        /// <summary>
        /// None marks a rule with no string operation.
        /// </summary>
        None,

        CollectionIndex,

        StringBuilding
    }
}
