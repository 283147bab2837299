/*
 * Wraps another stored-XSS SQL analyzer so that an input's analysis can start on a background task
 * before its result is needed. PreemptiveWalk keys a task by input text and type, reuses any
 * existing task for that key, and counts one reference per call. Walk later looks up the same key,
 * returns the finished result or blocks until it is ready, then releases a reference and drops the
 * entry once the count reaches zero. For null input, or with no earlier PreemptiveWalk, Walk
 * analyzes synchronously on the calling thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Utilities.Caching;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    public class PreemptiveStoredXssSqlAnalyzer : IPreemptiveStoredXssSqlAnalyzer, IStoredXssSqlAnalyzer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PreemptiveStoredXssSqlAnalyzer));

        private readonly IStoredXssSqlAnalyzer _analyzer;

        private readonly ThreadSafeCache<TaskKey, TaskMetadata> _tasks = new(
            new LfuCache<TaskKey, TaskMetadata>(64, 128)
        );

        public PreemptiveStoredXssSqlAnalyzer(IStoredXssSqlAnalyzer analyzer)
        {
            _analyzer = analyzer;
        }

        public Task PreemptiveWalk(string input, Type type)
        {
            if (input == null)
            {
                return Task.CompletedTask;
            }
            // TaskKey is a record, so keys with an equal string and the same Type compare equal,
            // and repeated calls with the same text share one task.
            var taskKey = new TaskKey(input, type);
            var taskMetadata = _tasks.GetOrAdd(taskKey, TaskFactory);
            // Each call adds one reference. For example, two PreemptiveWalk calls followed by two
            // Walk calls take the count 2 → 1 → 0, and only the second Walk removes the entry.
            taskMetadata.IncrementReferences();
            return taskMetadata.Task;
        }

        private TaskMetadata TaskFactory(TaskKey taskKey)
        {
            return new TaskMetadata(Task.Run(() =>
            {
                Logger.Trace(() => $"Preemptively analyzing input of length {taskKey.Input.Length} in the background.");
                var result = _analyzer.Walk(taskKey.Input, taskKey.Type);
                Logger.Trace(() => $"Prepared preemptive analysis of input of length {taskKey.Input.Length}.");
                return result;
            }));
        }

        public StoredXssSqlAnalysisOutcome Walk(string input, Type type)
        {
            if (input == null)
            {
                return _analyzer.Walk(input, type);
            }
            // A Walk with no matching earlier PreemptiveWalk finds no entry and falls through to
            // direct analysis.
            if (_tasks.TryGet(new TaskKey(input, type), out var metadata))
            {
                try
                {
                    if (metadata.Task.IsCompleted)
                    {
                        Logger.Trace(() => $"Background preemptive analysis completed before the results were needed, no thread blocking was required.");
                        return metadata.Task.Result;
                    }

                    var stopwatch = Stopwatch.StartNew();
                    // Blocks the caller until the background task ends. A faulted task rethrows
                    // its original exception here.
                    StoredXssSqlAnalysisOutcome result = metadata.Task.GetAwaiter().GetResult();
                    stopwatch.Stop();
                    Logger.Trace(() => $"Blocked for {stopwatch.ElapsedMilliseconds}ms waiting for background preemptive analysis.");
                    return result;
                }
                finally
                {
                    // Runs in finally so the reference is released even when the background
                    // analysis threw.
                    if (metadata.ReleaseReference() <= 0)
                    {
                        _tasks.TryRemove(new TaskKey(input, type), out _);
                    }
                }
            }

            return _analyzer.Walk(input, type);
        }

        private record TaskKey(string Input, Type Type);

        private class TaskMetadata
        {
            /// <summary>
            /// Outstanding Walk calls expected for this task. It is changed with Interlocked
            /// because PreemptiveWalk and Walk may run on different threads.
            /// </summary>
            private int _referencesCount;

            public TaskMetadata(Task<StoredXssSqlAnalysisOutcome> task)
            {
                Task = task;
            }

            public Task<StoredXssSqlAnalysisOutcome> Task { get; }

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
