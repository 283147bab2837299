/*
 * Declares a DnsWrap type that implements IDnsWrap and has no members of its own.
 */
namespace DalteNo.Wrappers
{
    public class DnsWrap : IDnsWrap
    {
    }
}
