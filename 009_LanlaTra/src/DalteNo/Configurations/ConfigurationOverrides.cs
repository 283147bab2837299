namespace DalteNo.Configurations
{
    /// <summary>
    /// Read inside the provider registration condition, so it decides whether the configuration
    /// file is consulted at all.
    /// </summary>
    public class ConfigurationOverrides
    {
        private bool _DisableFileSource = false;   // Flag to avoid using the configuration file
        public bool DisableFileSource
        {
            get { return _DisableFileSource; }
            set { _DisableFileSource = value; }
        }
    }
}
