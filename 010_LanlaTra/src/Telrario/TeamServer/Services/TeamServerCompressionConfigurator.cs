
/*
 * Holds a settable compression flag that defaults to on.
 */
namespace Telrario.TeamServer.Services
{
    public class TeamServerCompressionConfigurator : ITeamServerCompressionConfigurator
    {
        public bool UseCompression { get; set; } = true;
    }
}
