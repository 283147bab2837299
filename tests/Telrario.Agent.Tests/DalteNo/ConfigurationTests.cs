using System;
using System.IO;
using System.Threading;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.Configurations.Internals.ValueOverriders;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Xunit;

namespace Telrario.Agent.Tests.DalteNo
{
    /// <summary>
    /// The agent's settings read through the real Configuration: environment variables over the
    /// YAML file over the embedded defaults.
    /// </summary>
    [Collection("environment")]
    public class ConfigurationTests : IDisposable
    {
        private readonly string _directory = Directory.CreateTempSubdirectory("dalteno-config").FullName;
        private readonly string _yamlPath;

        public ConfigurationTests()
        {
            _yamlPath = Path.Combine(_directory, "telrario_security.yaml");
            Environment.SetEnvironmentVariable("TELRARIO_CONFIG_PATH", _yamlPath);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TELRARIO_CONFIG_PATH", null);
            Environment.SetEnvironmentVariable("TELRARIO__AGENT__LOGGER__LEVEL", null);
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void Environment_wins_over_file_and_file_over_defaults()
        {
            File.WriteAllText(_yamlPath, "agent:\n  logger:\n    level: DEBUG\napi:\n  url: http://127.0.0.1:5005/Telrario\n");
            Environment.SetEnvironmentVariable("TELRARIO__AGENT__LOGGER__LEVEL", "ERROR");

            var configuration = Build();

            Assert.Equal("ERROR", configuration.GetValue<string>("agent.logger.level"));
            Assert.Equal("http://127.0.0.1:5005/Telrario", configuration.GetValue<string>("api.url"));
            Assert.True(configuration.GetValue<bool>("inventory.enable"));
            Assert.Equal(0, configuration.GetValue<int>("assess.sampling.window_ms"));
        }

        [Fact]
        public void Old_key_in_the_file_answers_for_the_new_key()
        {
            File.WriteAllText(_yamlPath, "agent:\n  dotnet:\n    application_blacklist: LegacyApp\n");

            var configuration = Build();

            Assert.Equal("LegacyApp", configuration.GetValue<string>("agent.dotnet.application_denylist"));
        }

        [Fact]
        public void Change_of_the_watched_file_is_read_and_reported()
        {
            File.WriteAllText(_yamlPath, "api:\n  url: http://127.0.0.1:5005/one\n");
            var configuration = Build();
            Assert.Equal("http://127.0.0.1:5005/one", configuration.GetValue<string>("api.url"));
            using var changed = new ManualResetEventSlim();
            configuration.ConfigChanged += (_, e) =>
            {
                if (e.ChangedValueKeys.Contains("api.url"))
                {
                    changed.Set();
                }
            };

            File.WriteAllText(_yamlPath, "api:\n  url: http://127.0.0.1:5005/two\n");

            Assert.True(changed.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("http://127.0.0.1:5005/two", configuration.GetValue<string>("api.url"));
        }

        [Fact]
        public void Validator_accepts_the_keys_the_agent_reads_and_flags_unknown_keys_and_bad_values()
        {
            var converters = new ValueConvertersContainer(new IValueConverter[]
            {
                new StringValueConverter(), new BoolValueConverter(), new IntValueConverter(), new ArrayValueConverter()
            });
            var validator = new ConfigValidator(new ConfigKeySource(), converters, new CsvValidator(), new MetadataValidator(), new ChangedKeyMap(), new TelrarioUrlValidator());

            var issues = validator.Validate(new System.Collections.Generic.List<ConfigSetting>
            {
                new ConfigSetting("protect.enable", "true"),
                new ConfigSetting("agent.logger.backups", "10"),
                new ConfigSetting("assess.enable", "perhaps"),
                new ConfigSetting("agent.no_such_setting", "1")
            }, "test");

            Assert.Collection(issues,
                issue => Assert.Equal(("assess.enable", ConfigErrorType.InvalidValue), (issue.Setting.Key, issue.IssueType)),
                issue => Assert.Equal(("agent.no_such_setting", ConfigErrorType.UnrecognizedKey), (issue.Setting.Key, issue.IssueType)));
        }

        private Configuration Build()
        {
            var keyMap = new ChangedKeyMap();
            var translations = new TranslationBuilder(new ITranslator[]
            {
                new CommonConfigTranslator(), new EnvironmentalTranslator(keyMap), new ChangedKeyTranslator(keyMap)
            });
            var converters = new ValueConvertersContainer(new IValueConverter[]
            {
                new StringValueConverter(), new BoolValueConverter(), new IntValueConverter(), new ArrayValueConverter(),
                new global::DalteNo.Configurations.Internals.ValueConverters.Enums.LoggingLevelValueConverter()
            });
            var keys = new KeyGenerator();
            var validator = new ConfigValidator(new ConfigKeySource(), converters, new CsvValidator(), new MetadataValidator(), keyMap, new TelrarioUrlValidator());
            var movedKeyLogger = new MovedKeyLogger(keys, keyMap);
            var yamlParser = new YamlParser();
            var environment = new EnvironmentWrap();
            var fileWrap = new FileWrap();
            var fileFinder = new ConfigFileFinder(new EnvironmentConfigPathResolver(environment, fileWrap), new DataDirectoryOnly(_directory));
            var fileSources = new FileConfigValueSourceFactory(fileWrap, new FileWatcherFactory(), new DebounceFactory(), yamlParser, movedKeyLogger, validator);
            var providers = new ValueProvidersContainer(new IValueProvider[]
            {
                new EnvironmentValueProvider(new EnvironmentValueSource(environment, validator, movedKeyLogger), translations),
                new FileConfigValueProvider(fileFinder, fileSources, translations),
                new DefaultValueProvider(new DefaultValueSource(yamlParser), translations)
            });
            return new Configuration(providers, translations, converters, new ValueOverridersContainer(Array.Empty<IValueOverrider>()), keys);
        }

        [Fact]
        public void Sensor_config_update_adds_a_key_it_did_not_hold_and_reports_it()
        {
            var values = new global::DalteNo.CommonConfig.Serialization.SerializableDictionary<string, string> { ["agent.a"] = "1" };
            var provider = new global::DalteNo.CommonConfig.Providers.SensorConfigProvider(new global::DalteNo.SensorsMessages.SensorConfigDTO { Values = values });
            System.Collections.Generic.List<string> changed = null;
            provider.ConfigChanged += (_, e) => changed = e.ChangedValueKeys;

            provider.UpdateConfig(new global::DalteNo.CommonConfig.Serialization.SerializableDictionary<string, string> { ["agent.a"] = "2", ["agent.b"] = "3" });

            Assert.Equal(new[] { "agent.a", "agent.b" }, changed);
            Assert.True(provider.GetValue("agent.b", out var value));
            Assert.Equal("3", value);
        }

        [Fact]
        public void Environment_key_of_a_dotted_name_does_not_follow_the_current_culture()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
                Assert.Equal("TELRARIO__API__URI", global::DalteNo.CommonConfig.Providers.EnvironmentConfigProvider.CreateEnvKey("api.uri"));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Validator_flags_session_id_only_together_with_session_metadata()
        {
            var converters = new ValueConvertersContainer(new IValueConverter[]
            {
                new StringValueConverter(), new BoolValueConverter(), new IntValueConverter(), new ArrayValueConverter()
            });
            var validator = new ConfigValidator(new ConfigKeySource(), converters, new CsvValidator(), new MetadataValidator(), new ChangedKeyMap(), new TelrarioUrlValidator());
            var sessionId = new ConfigSetting("application.session_id", "run-1");

            var alone = validator.Validate(new System.Collections.Generic.List<ConfigSetting> { sessionId }, "test", true);
            var both = validator.Validate(new System.Collections.Generic.List<ConfigSetting>
            {
                sessionId, new ConfigSetting("application.session_metadata", "branchName=main")
            }, "test", true);

            Assert.DoesNotContain(alone, issue => issue.IssueType == ConfigErrorType.MutuallyExclusiveSessionKeys);
            Assert.Contains(both, issue => issue.IssueType == ConfigErrorType.MutuallyExclusiveSessionKeys);
        }

        [Fact]
        public void Session_keys_are_also_read_under_their_web_config_app_setting_names()
        {
            var translator = new ApplicationSpecificConfigTranslator();

            Assert.Contains("Telrario.SessionId", translator.TranslateKey("application.session_id"));
            Assert.Contains("Telrario.SessionMetadata", translator.TranslateKey("application.session_metadata"));
        }
    }
}
