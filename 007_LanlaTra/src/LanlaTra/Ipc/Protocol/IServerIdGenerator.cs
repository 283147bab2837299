/*
 * Declares creating a server id string and parsing one back through the Try pattern.
 */
namespace LanlaTra.Ipc.Protocol
{
    public interface IServerIdGenerator
    {
        string Generate();
        bool TryParse(string serverId, out ServerIdParseResult result);
    }
}
