namespace Telrario.TeamServer.Utilities
{
    public interface IResourceHelper
    {
        string GetPolicyContent();
    }
}
