using System;
using System.Linq;
using DalteNo.Configurations.Utilities;
using Xunit;

namespace Telrario.Agent.Tests.DalteNo
{
    public class RetryStrategyTests
    {
        [Fact]
        public void Linear_strategy_waits_the_same_interval_each_attempt()
        {
            Assert.Equal(new[] { 20, 20, 20 }, new LinearRetryStrategy(3, 20).NextRetry().ToArray());
        }

        [Fact]
        public void Backoff_grows_and_stops_at_the_cap()
        {
            var delays = new ExponentialBackoffRetryStrategy(6, 100, 50, 1000).NextRetry().ToArray();

            Assert.Equal(6, delays.Length);
            Assert.All(delays, d => Assert.InRange(d, 50 + 80, 1000));
            Assert.True(delays[1] > delays[0]);
            Assert.Equal(1000, delays[5]);
        }

        [Fact]
        public void Helper_retries_until_the_action_succeeds()
        {
            var calls = 0;

            RetryHelper.Do(() => { if (++calls < 3) throw new InvalidOperationException(); }, new LinearRetryStrategy(5, 1));

            Assert.Equal(3, calls);
        }

        [Fact]
        public void Helper_gives_up_with_every_failure()
        {
            var error = Assert.Throws<RetryAggregateException>(() => RetryHelper.Do(() => throw new InvalidOperationException(), new LinearRetryStrategy(2, 1)));

            Assert.Equal(2, error.TaskExceptions.Count());
        }
    }
}
