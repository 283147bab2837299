/*
 * Exposes a single call that returns the ASP.NET name as a string.
 */
namespace DalteNo.Logs
{
    public interface ILoggingUtil
    {
        string GetAspNetName();
    }
}
