/*
 * Where a message type is found, either This or P0; This is the enum's default value.
 */
namespace LanlaTraNetFramework.Product.Assess.DataFlow.Source
{
    public enum MessageTypeLocation
    {
        This,
        P0,
    }
}
