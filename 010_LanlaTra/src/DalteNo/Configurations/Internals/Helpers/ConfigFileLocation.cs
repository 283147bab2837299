namespace DalteNo.Configurations.Internals.Helpers
{
    /// <summary>
    /// A place a YAML configuration file may be read from: Name says which kind of place it is
    /// (reported in telemetry), Path is the file's full path. The file need not exist.
    /// </summary>
    public class ConfigFileLocation
    {
        public ConfigFileLocation(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }

        public string Path { get; }

        public override string ToString()
        {
            return $"{Name}: {Path}";
        }
    }
}
