namespace DalteNo.Configurations.Utilities
{
    /// <summary>
    /// IsEnvironmentConfigPathSet only means the path setting has a value;
    /// DoesEnvironmentConfigPathExist checks that the file exists.
    /// </summary>
    public interface IEnvironmentConfigPathResolver
    {
        string EnvironmentConfigLocation { get; }
        string EnvironmentConfigPath { get; }

        /// <summary>
        /// returns true if the <see cref="EnvironmentConfigPath"/> setting contains a value
        /// </summary>
        bool IsEnvironmentConfigPathSet { get; }

        /// <summary>
        /// Returns true if the filepath declared in <see cref="EnvironmentConfigPath"/> exists
        /// </summary>
        bool DoesEnvironmentConfigPathExist { get; }
    }
}
