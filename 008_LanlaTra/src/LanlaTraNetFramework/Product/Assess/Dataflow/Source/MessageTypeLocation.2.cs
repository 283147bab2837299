namespace LanlaTraNetFramework.Product.Assess.DataFlow.Source
{
    /// <summary>
    /// Two members, numbered 0 and 1 in declaration order.
    /// </summary>
    public enum MessageTypeLocation
    {
        This=0,
        /// <summary>
        /// Implicitly 1, one past This.
        /// </summary>
        P0
    }
}
