namespace DalteNo.Configurations.Internals.Helpers
{
    /// <summary>
    /// Finds the configuration files that are read as layers, highest precedence first.
    /// </summary>
    public interface ILayeredConfigFileFinder : IConfigFileFinder
    {
    }
}
