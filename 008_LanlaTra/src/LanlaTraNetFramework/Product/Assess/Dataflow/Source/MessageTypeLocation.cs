namespace LanlaTraNetFramework.Product.Assess.Dataflow.Source
{
    /// <summary>
    /// Where a message object is taken from in a controller action.
    /// </summary>
    public enum MessageTypeLocation
    {
        This, // Controller "this"
        P0 // Action paramater 0
    }
}
