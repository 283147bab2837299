/*
 * Declares a single call that returns the application's app pool name as a string.
 */
namespace LanlaTra.Diagnostics
{
    using LanlaTra.Conventions;
    using Sensors.Hosting.Diagnostics;

    public interface IApplicationAppPoolFactory
    {
        string GetApplicationAppPoolName();
    }
}
