namespace Telrario.TeamServer.Services
{
    /// <summary>
    /// Holds whether requests to the TeamServer are sent compressed.
    /// </summary>
    public interface ITeamServerCompressionConfigurator
    {
        /// <summary>
        /// Has a public setter, so the value may change between requests.
        /// </summary>
        bool UseCompression { get; set; }
    }
}
