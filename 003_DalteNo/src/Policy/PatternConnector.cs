namespace DalteNo.Policy
{
    /// <summary>
    /// How to connect a Attack PatternNode to framework specific Text
    /// </summary>
    public enum PatternConnector
    {
        /// <summary>
        /// A native AND
        /// </summary>
        AndConnector,

        /// <summary>
        /// A native OR
        /// </summary>
        OrConnector,
    }
}
