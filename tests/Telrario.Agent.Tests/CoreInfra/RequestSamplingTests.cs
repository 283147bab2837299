using System;
using DalteNo.Wrappers;
using LanlaTra.Model.Sampling;
using LanlaTra.Product.Assess.Tests;
using Xunit;

namespace Telrario.Agent.Tests.CoreInfra
{
    /// <summary>
    /// RequestSampling over the real configuration and cache: which repeats of one request are analyzed.
    /// </summary>
    [Collection("environment")]
    public class RequestSamplingTests : IDisposable
    {
        private static readonly string[] Keys = { "ENABLE", "BASELINE", "REQUEST_FREQUENCY", "WINDOW_MS" };

        public RequestSamplingTests()
        {
            var values = new[] { "true", "2", "3", "60" };
            for (var i = 0; i < Keys.Length; i++)
                Environment.SetEnvironmentVariable("TELRARIO__ASSESS__SAMPLING__" + Keys[i], values[i]);
        }

        public void Dispose()
        {
            foreach (var key in Keys)
                Environment.SetEnvironmentVariable("TELRARIO__ASSESS__SAMPLING__" + key, null);
        }

        [Fact]
        public void Repeats_past_the_baseline_are_analyzed_every_frequency_until_the_window_ends()
        {
            var clock = new Clock { Time = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero) };
            using var sampling = new RequestSampling(AssessTestConfig.Create(), new RequestSamplingCache(clock), clock);

            var analyzed = new bool[6];
            for (var i = 0; i < analyzed.Length; i++)
                analyzed[i] = sampling.ShouldRequestBeAnalyzed("GET", "/a", "x=1", 0);

            Assert.Equal(new[] { true, true, true, false, false, true }, analyzed);
            Assert.True(sampling.ShouldRequestBeAnalyzed("GET", "/b", "x=1", 0));

            clock.Time = clock.Time.AddSeconds(61);
            Assert.True(sampling.ShouldRequestBeAnalyzed("GET", "/a", "x=1", 0));
        }

        private sealed class Clock : IClockWrap
        {
            public DateTimeOffset Time { get; set; }
            public DateTimeOffset Now() => Time;
            public DateTimeOffset UtcNow() => Time;
        }
    }
}
