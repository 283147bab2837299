/*
 * Builds one FileConfigValueSource for each requested config file location. It keeps the shared
 * file access, watcher factory, debounce factory, YAML parser, moved-key logger and validator that
 * it received once at construction, and passes them to every source it creates.
 */
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using DalteNo.Wrappers;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class FileConfigValueSourceFactory : IFileConfigValueSourceFactory
    {
        private readonly IFileWrap _fileWrap;
        private readonly IFileWatcherFactory _fileWatcherWrapFactory;
        private readonly IDebounceFactory _debounceFactory;
        private readonly IYamlParser _yamlParser;
        private readonly IMovedKeyLogger _movedKeyLogger;
        private readonly IConfigValidator _configValidator;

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
        /// Each call returns a new source, so two calls with the same location give two independent
        /// sources that share the same dependency instances.
        /// </summary>
        public IFileConfigValueSource Create(ConfigFileLocation configFileLocation)
        {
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
