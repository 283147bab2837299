namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    /// <summary>
    /// The connector for the output pattern list pairs
    /// </summary>
    public enum PatternConnector
    {
        /// <summary>
        /// Rule is evaluated as ((list1 contains pattern1) AND (list2 contains pattern1))
        /// </summary>
        AndConnector,

        /// <summary>
        /// Rule is evaluated as ((list1 contains pattern1) OR (list2 contains pattern1))
        /// </summary>
        OrConnector
    }
}
