using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.Configurations.Internals.ValueConverters.Enums;
using DalteNo.Configurations.Internals.ValueOverriders;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using PeriodicTimerEventScheduler = DalteNo.Wrappers.PeriodicTimerEventScheduler;
using DalteNo.Model;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Microsoft.AspNetCore.Builder;
using TeamServer.StandIn;
using Telrario.TeamServer;
using Telrario.TeamServer.Clients;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.Http;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Logs;
using Telrario.TeamServer.ResponseProcessor;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Utilities;
using Telrario.TeamServer4;

namespace Telrario.Agent.Tests.TeamServer
{
    /// <summary>
    /// The TeamServer stand-in (stubs/TeamServer) started in-process on a free port with its own
    /// settings file, the agent's configuration pointing api.url at it, and the real client classes
    /// built over that configuration.
    /// </summary>
    public sealed class TeamServerHarness : IDisposable
    {
        private readonly string _directory = Directory.CreateTempSubdirectory("teamserver-clients").FullName;
        private readonly WebApplication _standIn;

        public TeamServerHarness(Action<JsonObject> editSettings = null, string extraYaml = "")
        {
            var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"))).AsObject();
            editSettings?.Invoke(settings);
            var settingsPath = Path.Combine(_directory, "settings.json");
            File.WriteAllText(settingsPath, settings.ToJsonString());
            MessagesDirectory = Path.Combine(_directory, "messages");
            _standIn = StandInServer.Start(0, MessagesDirectory, settingsPath);
            var url = _standIn.Urls.First();

            File.WriteAllText(Path.Combine(_directory, "telrario_security.yaml"),
                "api:\n  url: " + url + "\n  api_key: test-key\n  user_name: agent\n  service_key: secret\n" + extraYaml.Replace("{url}", url));
            Configuration = BuildConfiguration();
            AgentLangUtil = new DotNetLanguage();
            HttpClientFactory = new TeamServerHttpClientFactory(
                Configuration,
                new GlobalServicePointConfigurator(Configuration, new ServicePointManagerWrapper(), new TlsConfigHelper(Configuration)),
                new HttpHandlerFactory(new HttpClientHandlerProxyFactory(Configuration), new ClientCertificateFactory(Configuration), new ServerCertificateValidationFactory(Configuration)),
                new TeamServerCompressionConfigurator());
        }

        public string MessagesDirectory { get; }

        public IConfiguration Configuration { get; }

        public IAgentLangUtil AgentLangUtil { get; }

        public ITeamServerHttpClientFactory HttpClientFactory { get; }

        public ArchivedFlag Archived { get; } = new ArchivedFlag();

        public PausableTeamServerClientNotifier Notifier { get; } = new PausableTeamServerClientNotifier();

        public IRequestServerInfo Server { get; } = new ServerInfo();

        public ReportingClient CreateReportingClient()
        {
            return new ReportingClient(
                new TeamServerHttpClientWrap(Configuration, AgentLangUtil, HttpClientFactory),
                new PeriodicTimerEventScheduler(),
                new TeamServerConnectionStatus(),
                new ClientLogger(),
                Notifier,
                Archived,
                new AppCreateResponseProcessor(),
                Configuration);
        }

        public static SensorsApplicationInfo Application(string name)
        {
            return new SensorsApplicationInfo(name, "/" + name, "/srv/" + name, null, null, null, null, null, "1.0", null, null, null);
        }

        /// <summary>
        /// What the stand-in received, in order: one JSON object per message.
        /// </summary>
        public List<JsonObject> Messages()
        {
            return Directory.GetFiles(MessagesDirectory, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => JsonNode.Parse(File.ReadAllText(f)).AsObject()).ToList();
        }

        public List<JsonObject> Messages(string pathEnd)
        {
            return Messages().Where(m => m["path"].GetValue<string>().TrimEnd('/').EndsWith(pathEnd, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public void Dispose()
        {
            _standIn.StopAsync().GetAwaiter().GetResult();
            Directory.Delete(_directory, true);
        }

        private Configuration BuildConfiguration()
        {
            var keyMap = new ChangedKeyMap();
            var translations = new TranslationBuilder(new ITranslator[]
            {
                new CommonConfigTranslator(), new EnvironmentalTranslator(keyMap), new ChangedKeyTranslator(keyMap)
            });
            var converters = new ValueConvertersContainer(new IValueConverter[]
            {
                new StringValueConverter(), new BoolValueConverter(), new IntValueConverter(), new ArrayValueConverter(),
                new ServerEnvironmentValueConverter(), new CertificateLocationValueConverter()
            });
            var keys = new KeyGenerator();
            var validator = new ConfigValidator(new ConfigKeySource(), converters, new CsvValidator(), new MetadataValidator(), keyMap, new TelrarioUrlValidator());
            var movedKeyLogger = new MovedKeyLogger(keys, keyMap);
            var yamlParser = new YamlParser();
            var fileWrap = new FileWrap();
            var fileFinder = new ConfigFileFinder(new EnvironmentConfigPathResolver(new EnvironmentWrap(), fileWrap), new DataDirectoryOnly(_directory));
            var fileSources = new FileConfigValueSourceFactory(fileWrap, new FileWatcherFactory(), new DebounceFactory(), yamlParser, movedKeyLogger, validator);
            var providers = new ValueProvidersContainer(new IValueProvider[]
            {
                new FileConfigValueProvider(fileFinder, fileSources, translations),
                new DefaultValueProvider(new DefaultValueSource(yamlParser), translations)
            });
            return new Configuration(providers, translations, converters, new ValueOverridersContainer(Array.Empty<IValueOverrider>()), keys);
        }

        /// <summary>
        /// The application-archived state the agent keeps elsewhere (LanlaTra); here only its flag.
        /// </summary>
        public sealed class ArchivedFlag : IAppArchivedHandler
        {
            public bool IsArchived { get; private set; }

            public void ArchiveApplication() => IsArchived = true;
        }

        /// <summary>
        /// The agent's language as the .NET Framework agent names it (the runtime check lives in
        /// DalteNo's RuntimeUtil).
        /// </summary>
        private sealed class DotNetLanguage : IAgentLangUtil
        {
            public string GetAgentLanguage() => ".NET";

            public string GetUserAgentProductName() => "JalsaTixAgent";
        }

        private sealed class ServerInfo : IRequestServerInfo
        {
            public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

            public string ServerType => "Kestrel";

            public string ServerPath => "/srv";

            public string ServerName => "test-host";

            public DateTime ServerActivityLastUpdate { get; set; }

            public ServerFeatureConfig FeatureConfig { get; set; }
        }

    }
}
