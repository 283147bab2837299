using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using DalteNo.Wrappers;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Used to build <see cref="IFileConfigValueSource"/> objects for configuration file values.
    /// </summary>
    public class FileConfigValueSourceFactory : IFileConfigValueSourceFactory
    {
        /// <summary>
        /// The collaborators are held only to be handed to each source built by Create; the factory
        /// itself never calls them.
        /// </summary>
        private readonly IFileWrap _fileWrap;
        private readonly IFileWatcherFactory _fileWatcherWrapFactory;
        private readonly IDebounceFactory _debounceFactory;
        private readonly IYamlParser _yamlParser;
        private readonly IMovedKeyLogger _movedKeyLogger;
        private readonly IConfigValidator _configValidator;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public FileConfigValueSourceFactory(
            IFileWrap fileWrap,
            IFileWatcherFactory fileWatcherWrapFactory,
            IDebounceFactory debounceFactory,
            IYamlParser yamlParser,
            IMovedKeyLogger movedKeyLogger,
            IConfigValidator configValidator)
        {
            _fileWrap = fileWrap;
            _fileWatcherWrapFactory = fileWatcherWrapFactory;
            _debounceFactory = debounceFactory;
            _yamlParser = yamlParser;
            _movedKeyLogger = movedKeyLogger;
            _configValidator = configValidator;
        }

        /// <summary>
        /// Builds a <see cref="IFileConfigValueSource"/> for <paramref name="configFileLocation"/>.
        /// </summary>
        /// <param name="configFileLocation">The location of the configuration file.</param>
        /// <returns>
        /// A new <see cref="IFileConfigValueSource"/> for <paramref name="configFileLocation"/>.
        /// </returns>
        public IFileConfigValueSource Create(ConfigFileLocation configFileLocation)
        {
            // Each call returns a new source that shares these collaborators; nothing is cached,
            // so two calls for the same location give two independent sources.
            return new FileConfigValueSource(
                _fileWrap,
                _fileWatcherWrapFactory,
                _debounceFactory,
                _yamlParser,
                _movedKeyLogger,
                _configValidator,
                configFileLocation);
        }
    }
}
