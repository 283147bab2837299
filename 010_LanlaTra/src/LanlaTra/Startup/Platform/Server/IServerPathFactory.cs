/*
 * Supplies the server path as a string.
 */
namespace LanlaTra.Startup.Platform.Server
{
    public interface IServerPathFactory
    {
        string GetServerPath();
    }
}
