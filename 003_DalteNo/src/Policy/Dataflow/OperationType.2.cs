namespace DalteNo.Policy.Dataflow
{
    /// <summary>
    /// A special frame operation for indexer or StringBuilder.
    /// </summary>
    public enum OperationType
    {
        /// <summary>
        /// None is 0, the default, so a frame with no special operation needs no setting.
        /// </summary>
        None,
        CollectionIndex,
        StringBuilding
    }
}
