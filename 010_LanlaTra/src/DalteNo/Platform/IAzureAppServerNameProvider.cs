/*
 * Provides a server name as a string through GetServerName.
 */
namespace DalteNo.Platform
{
    public interface IAzureAppServerNameProvider
    {
        string GetServerName();
    }
}
