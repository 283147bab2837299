namespace LanlaTra.Telemetry.Data
{
    /// <summary>
    /// Looks up the full version of a named assembly.
    /// </summary>
    public interface IAssemblyVersionFinder
    {
        /// <summary>
        /// This method used for getting full assembly version only if its not null or has not been considered
        /// before
        /// </summary>
        /// <param name="name">assembly name</param>
        string GetVersionForAssembly(string name);
    }
}
