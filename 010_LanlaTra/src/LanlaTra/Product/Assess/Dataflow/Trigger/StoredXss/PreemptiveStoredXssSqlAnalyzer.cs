/*
 * Wraps another stored-XSS SQL analyzer so that analysis of an input can start on a background
 * thread before the result is needed. PreemptiveWalk starts or joins a task keyed by input and
 * type, and counts one reference per call. Walk later looks up the same key, takes the finished or
 * still-running task's result, and drops one reference. When the count reaches zero it removes the
 * entry. Walk falls back to a synchronous analysis when no task is cached, so PreemptiveWalk must
 * come first for the same input and type to gain anything.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Utilities.Caching;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public class PreemptiveStoredXssSqlAnalyzer : IPreemptiveStoredXssSqlAnalyzer, IStoredXssSqlAnalyzer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PreemptiveStoredXssSqlAnalyzer));
        
        private readonly IStoredXssSqlAnalyzer _analyzer;
        /// <summary>
        /// Shared by PreemptiveWalk and Walk, possibly on different threads; the thread-safe
        /// wrapper lets both read and change it concurrently.
        /// </summary>
        private readonly ThreadSafeCache<TaskKey, TaskMetadata> _tasks = new(new LfuCache<TaskKey, TaskMetadata>(64, 128));

        public PreemptiveStoredXssSqlAnalyzer(IStoredXssSqlAnalyzer analyzer)
        {
            _analyzer = analyzer;
        }

        public Task PreemptiveWalk(string input, Type type)
        {
            // Null inputs are never cached, and Walk passes null straight to the wrapped analyzer.
            if (input is null)
            {
                return Task.CompletedTask;
            }

            var taskKey = new TaskKey(input, type);
            // Repeated calls for an equal key share one background task instead of starting
            // another, and each call adds one reference.
            var task = _tasks.GetOrAdd(taskKey, TaskFactory);
            task.IncrementReferences();
            return task.Task;
        }

        public StoredXssSqlAnalysisOutcome Walk(string input, Type type)
        {
            if (input is null)
            {
                return _analyzer.Walk(input, type); // <- Code flow handles null values.
            }

            StoredXssSqlAnalysisOutcome result;

            // No entry means the input was never requested early or its entry was already removed,
            // so analysis runs synchronously below.
            if (_tasks.TryGet(new TaskKey(input, type), out var task))
            {
                try
                {
                    if (task.Task.IsCompleted)
                    {
                        Logger.Trace(() => "Background preemptive analysis completed before the results were needed, no thread blocking was required.");
                        result = task.Task.Result;
                    }
                    else
                    {
                        var stopwatch = Stopwatch.StartNew();
                        // Result blocks until the background task finishes, and rethrows any
                        // analysis failure wrapped in an AggregateException; the finally block
                        // still releases the reference.
                        result = task.Task.Result;
                        stopwatch.Stop();
                        Logger.Trace(() => $"Blocked for {stopwatch.ElapsedMilliseconds}ms waiting for background preemptive analysis.");
                    }
                }
                finally
                {
                    // If any work using the task/cached references are completed, remove the task from the cache to make room for new tasks.
                    if (task.ReleaseReference() <= 0)
                    {
                        // For example, two PreemptiveWalk calls set the count to 2: the first Walk
                        // leaves 1 so the task stays for the second, which drops it to 0 and
                        // removes the entry.
                        _tasks.TryRemove(new TaskKey(input, type), out _);
                    }
                }
            }
            else
            {
                result = _analyzer.Walk(input, type);
            }

            return result;
        }

        private TaskMetadata TaskFactory(TaskKey taskKey)
        {
            // Task.Run queues the work to the thread pool and returns at once, so PreemptiveWalk
            // does not wait for the analysis.
            return new TaskMetadata(Task.Run(() =>
            {
                Logger.Trace(() => $"Preemptively analyzing input of length {taskKey.Input.Length} in the background.");
                var result = _analyzer.Walk(taskKey.Input, taskKey.Type);
                Logger.Trace(() => $"Prepared preemptive analysis of input of length {taskKey.Input.Length}.");
                return result;
            }));
        }

        /// <summary>
        /// Record value equality compares Input and Type, so equal strings with the same type map
        /// to one cache entry.
        /// </summary>
        private record TaskKey(string Input, Type Type)
        {
            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append(nameof(TaskKey));
                builder.Append(" { ");
                // PrintMembers returns true when it wrote any members, and only then is a space
                // added before the closing brace.
                if (PrintMembers(builder))
                {
                    builder.Append(' ');
                }
                builder.Append('}');
                return builder.ToString();
            }
        }

        private class TaskMetadata
        {
            /// <summary>
            /// Changed only through Interlocked so that concurrent PreemptiveWalk and Walk calls
            /// never lose an increment or decrement.
            /// </summary>
            private int _referencesCount;
            public Task<StoredXssSqlAnalysisOutcome> Task { get; }

            public TaskMetadata(Task<StoredXssSqlAnalysisOutcome> task)
            {
                Task = task;
            }

            public void IncrementReferences()
            {
                Interlocked.Increment(ref _referencesCount);
            }

            public int ReleaseReference()
            {
                return Interlocked.Decrement(ref _referencesCount);
            }
        }
    }
}
