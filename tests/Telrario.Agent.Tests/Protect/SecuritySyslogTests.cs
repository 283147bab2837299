using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Product.Protect.Loggers;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    /// <summary>
    /// A blocked attack goes to the security syslog: the real SyslogLogger, set up from the agent's
    /// settings, sends it over UDP to the syslog server at 127.0.0.1.
    /// </summary>
    [Collection("environment")]
    public class SecuritySyslogTests : IDisposable
    {
        private const string Prefix = "TELRARIO__AGENT__SECURITY_LOGGER__SYSLOG__";
        private readonly UdpClient _server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public SecuritySyslogTests()
        {
            Environment.SetEnvironmentVariable(Prefix + "ENABLE", "true");
            Environment.SetEnvironmentVariable(Prefix + "IP", "127.0.0.1");
            Environment.SetEnvironmentVariable(Prefix + "PORT", ((IPEndPoint)_server.Client.LocalEndPoint).Port.ToString());
        }

        public void Dispose()
        {
            foreach (var key in new[] { "ENABLE", "IP", "PORT" })
            {
                Environment.SetEnvironmentVariable(Prefix + key, null);
            }

            _server.Dispose();
        }

        [Fact]
        public void BlockedAttackIsSentToSyslog()
        {
            var logger = new SyslogLogger(BuildConfiguration(), new DnsWrap());
            Assert.True(logger.Enabled);

            logger.LogBlockedMessage("sql-injection blocked: id=1 OR 1=1");

            _server.Client.ReceiveTimeout = 5000;
            var from = new IPEndPoint(IPAddress.Any, 0);
            var text = Encoding.UTF8.GetString(_server.Receive(ref from));
            Assert.Contains("sql-injection blocked: id=1 OR 1=1", text);
        }

        private static Configuration BuildConfiguration()
        {
            var keyMap = new ChangedKeyMap();
            var translations = new TranslationBuilder(new ITranslator[]
            {
                new CommonConfigTranslator(), new EnvironmentalTranslator(keyMap), new ChangedKeyTranslator(keyMap)
            });
            var converters = new ValueConvertersContainer(new IValueConverter[]
            {
                new StringValueConverter(), new BoolValueConverter(), new IntValueConverter(),
                new SyslogConnectionTypeValueConverter(), new SyslogSeverityValueConverter()
            });
            var keys = new KeyGenerator();
            var validator = new ConfigValidator(new ConfigKeySource(), converters, new CsvValidator(), new MetadataValidator(), keyMap, new TelrarioUrlValidator());
            var providers = new ValueProvidersContainer(new IValueProvider[]
            {
                new EnvironmentValueProvider(new EnvironmentValueSource(new EnvironmentWrap(), validator, new MovedKeyLogger(keys, keyMap)), translations),
                new DefaultValueProvider(new DefaultValueSource(new YamlParser()), translations)
            });
            return new Configuration(providers, translations, converters, new ValueOverridersContainer(Array.Empty<IValueOverrider>()), keys);
        }
    }
}
