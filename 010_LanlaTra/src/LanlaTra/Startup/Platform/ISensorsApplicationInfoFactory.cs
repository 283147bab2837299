/*
 * Creates the sensors application info object.
 */
using Telrario.TeamServer;

namespace LanlaTra.Startup.Platform
{
    public interface ISensorsApplicationInfoFactory
    {
        public SensorsApplicationInfo Create();
    }
}
