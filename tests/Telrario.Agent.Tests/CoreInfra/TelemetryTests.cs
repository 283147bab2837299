using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.Configurations.Internals.ValueOverriders;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using DalteNo.Telemetry.Data.Counters;
using DalteNo.Wrappers;
using LanlaTra.Telemetry.Assess;
using Xunit;

namespace Telrario.Agent.Tests.CoreInfra
{
    /// <summary>
    /// Telemetry built from what the agent saw: the Assess event-limit metrics from the event
    /// counts of the requests, against the limits read from the agent's real configuration.
    /// </summary>
    [Collection("environment")]
    public class TelemetryTests : IDisposable
    {
        private const string SourceLimitVariable = "TELRARIO__ASSESS__MAX_CONTEXT_SOURCE_EVENTS";
        private const string PropagationLimitVariable = "TELRARIO__ASSESS__MAX_PROPAGATION_EVENTS";

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SourceLimitVariable, null);
            Environment.SetEnvironmentVariable(PropagationLimitVariable, null);
        }

        [Fact]
        public void Event_limit_metrics_count_requests_below_and_at_the_limits_and_keep_the_maxima()
        {
            Environment.SetEnvironmentVariable(SourceLimitVariable, "3");
            Environment.SetEnvironmentVariable(PropagationLimitVariable, "5");
            var belowSource = new EventLimitCounters.RequestBelowSourceLimitCount();
            var exceededSource = new EventLimitCounters.RequestsExceededSourceLimitCount();
            var belowPropagation = new EventLimitCounters.RequestsBelowPropagationLimitCount();
            var exceededPropagation = new EventLimitCounters.RequestsExceededPropagationLimitCount();
            var maxSource = new EventLimitCounters.MaxSourceEventCount();
            var maxPropagation = new EventLimitCounters.MaxPropagationEventCount();
            var tracker = new EventLimitTracker(BuildConfiguration(), belowSource, exceededSource, belowPropagation,
                exceededPropagation, maxSource, maxPropagation);

            tracker.Track(3, 1);
            tracker.Track(1, 7);
            tracker.Track(2, 2);

            Assert.Equal(2, Value(belowSource));
            Assert.Equal(1, Value(exceededSource));
            Assert.Equal(2, Value(belowPropagation));
            Assert.Equal(1, Value(exceededPropagation));
            Assert.Equal(3, Value(maxSource));
            Assert.Equal(7, Value(maxPropagation));
        }

        private static decimal Value(IntMetricCounter counter)
        {
            return counter.GetCurrentValue().Result.Value;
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
                new StringValueConverter(), new BoolValueConverter(), new IntValueConverter(), new ArrayValueConverter()
            });
            var keys = new KeyGenerator();
            var validator = new ConfigValidator(new ConfigKeySource(), converters, new CsvValidator(), new MetadataValidator(), keyMap, new TelrarioUrlValidator());
            var environment = new EnvironmentWrap();
            var providers = new ValueProvidersContainer(new IValueProvider[]
            {
                new EnvironmentValueProvider(new EnvironmentValueSource(environment, validator, new MovedKeyLogger(keys, keyMap)), translations),
                new DefaultValueProvider(new DefaultValueSource(new YamlParser()), translations)
            });
            return new Configuration(providers, translations, converters, new ValueOverridersContainer(Array.Empty<IValueOverrider>()), keys);
        }
    }
}
