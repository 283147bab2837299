/*
 * Finding kinds, CHAINING 0 and BACKDOOR 1, by listed order.
 */
namespace DalteNo.TeamServerMessages.Details
{
    public enum Finding
    {
        CHAINING,
        BACKDOOR
    }
}
