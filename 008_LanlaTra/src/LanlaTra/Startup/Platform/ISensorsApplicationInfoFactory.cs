/*
 * Creates a SensorsApplicationInfo object and takes no input.
 */
using Telrario.TeamServer;

namespace LanlaTra.Startup.Platform
{
    public interface ISensorsApplicationInfoFactory
    {
        SensorsApplicationInfo Create();
    }
}
