/*
 * Looks up a version string for an assembly, given its name.
 */
namespace LanlaTra.Telemetry.Data
{
    public interface IAssemblyVersionFinder
    {
        string GetVersionForAssembly(string name);
    }
}
