namespace LanlaTra.Ipc.Protocol
{
    /// <summary>
    /// TryParse reads IDs produced by Generate, splitting each into its integer components, and
    /// returns false when the text cannot be parsed.
    /// </summary>
    public interface IServerIdGenerator
    {
        /// <summary>
        /// Generates a new server ID.
        /// </summary>
        /// <returns>The server ID.</returns>
        string Generate();

        /// <summary>
        /// Parses a server ID.
        /// </summary>
        /// <param name="serverId">The server ID.</param>
        /// <param name="result">String to integers for each component.</param>
        /// <returns>True iff the server ID was successfully parsed.</returns>
        bool TryParse(string serverId, out ServerIdParseResult result);
    }
}
