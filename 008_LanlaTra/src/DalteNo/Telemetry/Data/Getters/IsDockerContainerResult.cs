/*
 * Four-state outcome of a Docker container check, keeping Error separate from Unknown.
 */
namespace DalteNo.Telemetry.Data.Getters
{
    public enum IsDockerContainerResult
    {
        Unknown,
        True,
        False,
        Error
    }
}
