/*
 * Collects name/value tags for status reports and lets readers wait, up to a timeout, for the
 * first tag to arrive. AddTag fills a concurrent dictionary and signals readiness once, and
 * GetTags waits on that signal before returning a snapshot.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry
{
    public class StatusReportDynamicTags : IStatusReportDynamicTags
    {
        private readonly ConcurrentDictionary<string, string> _tags = new ConcurrentDictionary<string, string>();
        private readonly IDictionary<string, string> _emptyTags = new Dictionary<string, string>();
        private readonly TaskCompletionSource<bool> _tagsReady = new TaskCompletionSource<bool>();

        public void AddTag(string name, string value)
        {
            // TryAdd keeps the first value stored for a name, and later values for the same name
            // are ignored.
            _tags.TryAdd(name, value);
            if (!_tagsReady.Task.IsCompleted)
            {
                // complete the task in a background thread, since it can block
                _ = Task.Run(() => _tagsReady.TrySetResult(true));
            }
        }

        public async Task<IDictionary<string, string>> GetTags(CancellationToken cancellationToken, System.TimeSpan timeout)
        {
            if (!_tagsReady.Task.IsCompleted)
            {
                // WhenAny does not throw when the delay times out or is cancelled, so the tags
                // present at that moment are returned either way, possibly none.
                await Task.WhenAny(_tagsReady.Task, Task.Delay(timeout, cancellationToken));
            }

            return GetTags();
        }

        private IDictionary<string, string> GetTags()
        {
            // With no tags, the shared empty dictionary is returned; otherwise a copy is returned,
            // so later AddTag calls do not change it.
            if (_tags.Count == 0)
            {
                return _emptyTags;
            }

            IDictionary<string, string> tags = new Dictionary<string, string>();
            foreach (var tag in _tags)
            {
                tags.Add(tag);
            }

            return tags;
        }
    }
}
