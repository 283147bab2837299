/*
 * Contract returning the application's app pool name as a string.
 */
namespace LanlaTra.Diagnostics
{
    public interface IApplicationAppPoolFactory
    {
        string GetApplicationAppPoolName();
    }
}
