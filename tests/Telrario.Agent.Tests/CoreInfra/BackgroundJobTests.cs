using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;
using DalteNo.Wrappers;
using LanlaTra.BackgroundJobs;
using LanlaTra.Model.Sampling;
using Xunit;

namespace Telrario.Agent.Tests.CoreInfra
{
    /// <summary>
    /// The agent's background jobs: the sensor job loop that BackgroundJobStarter fills, and a
    /// Product-era job run by its processing server.
    /// </summary>
    public class BackgroundJobTests
    {
        [Fact]
        public async Task Sensor_jobs_run_each_pass_wake_on_signal_and_stop_on_cancel()
        {
            var container = new SensorBackgroundJobContainer();
            var runs = new List<int>();
            var secondRun = new TaskCompletionSource<bool>();
            container.SetJobs(new[]
            {
                new SimpleSensorBackgroundJob(SensorBackgroundJobType.CleanupSampling, elapsed =>
                {
                    lock (runs)
                    {
                        runs.Add(elapsed);
                        if (runs.Count == 2)
                        {
                            secondRun.TrySetResult(true);
                        }
                    }
                })
            });
            var server = new LegacyJobProcessingServer(container);

            using (var cts = new CancellationTokenSource())
            {
                var processing = Task.Run(() => server.Process(cts.Token, new ProcessingServerContext("test")));

                // The loop sleeps up to a second between passes; a signal wakes it at once.
                await Task.Delay(100);
                container.SignalSleepingThreads();
                Assert.True(await Task.WhenAny(secondRun.Task, Task.Delay(5000)) == secondRun.Task);

                cts.Cancel();
                Assert.True(await Task.WhenAny(processing, Task.Delay(5000)) == processing);
            }

            Assert.Equal(0, runs[0]);
            Assert.InRange(runs[1], 0, 1000);
        }

        [Fact]
        public async Task Sampling_cleanup_job_runs_at_once_then_waits_its_interval_until_cancelled()
        {
            var cache = new RequestSamplingCache(new ClockWrap());
            var old = DateTime.Now.AddMinutes(-10);
            for (uint i = 0; i < 30000; i++)
            {
                cache.GetOrAdd(i, _ => new RequestSampleEntry(old));
            }

            cache.GetOrAdd(99999, _ => new RequestSampleEntry(DateTime.Now));
            var server = new BackgroundJobProcessingServer(new RequestSamplingCacheCleanupJob(cache));

            using (var cts = new CancellationTokenSource())
            {
                var processing = server.Process(cts.Token, new ProcessingServerContext("test"));

                // The first run is immediate: stale entries go, the fresh one stays.
                Assert.False(cache.TryGetValue(0, out _));
                Assert.True(cache.TryGetValue(99999, out _));
                Assert.False(processing.IsCompleted);

                cts.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => processing);
            }
        }

        [Fact]
        public void Library_usage_job_keeps_its_schedule_while_reporting_is_off()
        {
            var config = LanlaTra.Product.Assess.Tests.AssessTestConfig.Create();
            using var job = new LanlaTra.Product.SCA.SendLibraryUsageReportJob(null, null, null, null, config);
            var context = new BackgroundJobContext();

            job.Process(CancellationToken.None, context);

            // A later config change that turns reporting on must find the job still scheduled.
            Assert.False(context.IsFurtherExecutionSuppressed);
        }
    }
}
