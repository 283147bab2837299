namespace LanlaTra.Ipc.Protocol
{
    /// <summary>
    /// Describes the parsed result of a serverid
    /// </summary>
    public record ServerIdParseResult(string ServerId, string Prefix, int ProcessId);
}
