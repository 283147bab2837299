#nullable enable

using Telrario.TeamServer;

namespace LanlaTra
{
    public interface ISensorsApplicationInfoFactory
    {
        SensorsApplicationInfo Create();
    }
}
