/*
 * Holds one long reading that can be set only once. Reads wait up to ten seconds for it and report
 * failure on timeout. Minimum and maximum are never available.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Data.Counters
{
    public abstract class LongMetricValue : BaseMetricCounter
    {
        private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(10);
        private readonly TaskCompletionSource<MetricResult> _valueSet = new TaskCompletionSource<MetricResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        public override async Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            // Before Set runs, this races a ten-second delay against the value, and whichever
            // finishes first supplies the result. Cancelling the token cancels the delay
            // continuation, so awaiting the winner throws.
            return _valueSet.Task.IsCompleted
                ? await _valueSet.Task
                : await await Task.WhenAny(Task.Delay(MaxWait, cancellationToken).ContinueWith(t => MetricResult.Failure(), cancellationToken), _valueSet.Task);
        }

        public override Task<MetricResult> GetMinimumValue(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(MetricResult.Failure());
        }

        public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(MetricResult.Failure());
        }

        public void Set(long value)
        {
            // TrySetResult leaves an already completed task unchanged, so later calls are ignored.
            _valueSet.TrySetResult(MetricResult.Success(value));
        }
    }
}
