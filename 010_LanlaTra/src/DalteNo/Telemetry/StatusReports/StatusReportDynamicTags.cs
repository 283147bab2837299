/*
 * Stores name/value tags added at run time and hands out snapshots of them, letting a reader wait
 * briefly for the first tag. AddTag writes into a concurrent dictionary and completes a one-shot
 * signal. GetTags waits on that signal, bounded by a timeout and a token, then copies the current
 * contents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.StatusReports
{
    public class StatusReportDynamicTags : IStatusReportDynamicTags
    {
        private readonly ConcurrentDictionary<string, string> _tags =
            new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Completes once, after the first tag is stored; continuations run asynchronously so a
        /// waiting GetTags does not resume on the adding thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tagsReady =
            new TaskCompletionSource<bool>
                (TaskCreationOptions.RunContinuationsAsynchronously);

        public void AddTag(string name,
            string value)
        {
            // Only a new name can fire the signal; re-adding an existing name keeps the first
            // value.
            if (_tags.TryAdd(name, value) &&
                !_tagsReady.Task.IsCompleted)
                Task.Run(() => _tagsReady.TrySetResult(true));
        }

        public async Task<IReadOnlyDictionary<string, string>> GetTags
            (CancellationToken cancellationToken,
                TimeSpan timeout)
        {
            if (!_tagsReady.Task.IsCompleted)
            {
                // WhenAny does not throw, so a timeout or cancellation falls through and returns
                // whatever tags exist, possibly none.
                await Task.WhenAny(_tagsReady.Task,
                    Task.Delay(timeout,
                        cancellationToken));
            }

            return GetTags();
        }

        private IReadOnlyDictionary<string, string> GetTags()
        {
            if (_tags.Count == 0)
                return new Dictionary<string, string>();

            var tags = new Dictionary<string, string>();

            foreach (var tag in _tags)
                tags.Add(tag.Key,
                    tag.Value);

            return tags;
        }
    }
}
