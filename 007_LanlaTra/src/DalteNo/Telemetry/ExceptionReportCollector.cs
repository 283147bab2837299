/*
 * Collects exception reports into a bounded queue of at most 100, first sanitizing each stack
 * trace and counting repeats of the same exception type and sanitized stack so only the first is
 * queued. A consumer takes reports with TryTake, which stamps each with how many times it has been
 * seen so far. Dropped and duplicate reports are counted through the injected counters. After
 * DisableQueuing, Queue ignores every later report.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using DalteNo.Logs;
using DalteNo.Telemetry.Metrics.Counters.Implementations;
using DalteNo.Telemetry.Models;
using NLog;
using ExceptionReportCounters = DalteNo.Telemetry.Metrics.Counters.Implementations.ExceptionReportCounters;

namespace DalteNo.Telemetry;

public class ExceptionReportCollector : IExceptionReportCollector
{
    private const int MaxQueueSize = 100;
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ExceptionReportCollector));
    private bool _disabled;

    private readonly ExceptionReportCounters.Dropped _droppedReportsCounter;
    private readonly ExceptionReportCounters.DuplicateException _duplicateExceptionReportsCounter;
    
    /// <summary>
    /// Maps each (type, sanitized stack) pair to how often Queue has seen it, until
    /// ClearDuplicateCache empties it; TryTake reads it to fill ExceptionCount.
    /// </summary>
    private readonly ConcurrentDictionary<CacheKey, int> _reportCache = new();
    private readonly ExceptionSanitizer _exceptionSanitizer = new();
    private readonly BlockingCollection<ExceptionReport> _queue = new(MaxQueueSize);

    public ExceptionReportCollector(
        ExceptionReportCounters.Dropped droppedReportsCounter,
        ExceptionReportCounters.DuplicateException duplicateExceptionReportsCounter)
    {
        _droppedReportsCounter = droppedReportsCounter;
        _duplicateExceptionReportsCounter = duplicateExceptionReportsCounter;
    }

    public void Queue(ExceptionReport report)
    {
        if (_disabled) return;
        
        try
        {
            // A report whose stack cannot be sanitized is discarded quietly, without touching
            // either counter.
            if (!_exceptionSanitizer.TrySanitizeStackTrace(report.ExceptionStack, out var sanitized)) return;

            // Update stack trace to avoid sanitizing it again
            report.ExceptionStack = sanitized;

            // Ensure we don't have to sanitize multiple times just to check if something's a duplicate
            if (IsDuplicateReport(report))
            {
                _duplicateExceptionReportsCounter.Increment();
                return;
            }

            // TryAdd with no timeout returns false at once when 100 reports are waiting, so a full
            // queue drops the report instead of blocking the caller.
            if (!_queue.TryAdd(report))
            {
                Logger.Trace($"Dropped error report for '{report.ExceptionType}'.");
                _droppedReportsCounter.Increment();
            }
        }
        catch (Exception e)
        {
            // Any exception thrown while sanitizing, checking or adding is treated as a dropped
            // report.
            Logger.Debug($"Dropped error report for '{report.ExceptionType}' due to error {e}");
            _droppedReportsCounter.Increment();
        }
    }

    private bool IsDuplicateReport(ExceptionReport report)
    {
        // AddOrUpdate returns the stored count, so the first sighting stores 1 and is not a
        // duplicate, while the second stores 2 and is.
        return _reportCache.AddOrUpdate(new CacheKey(report.ExceptionType, report.ExceptionStack), 
            _ => 1, (key, i) => i + 1
        ) > 1;
    }

    public bool TryTake(out ExceptionReport? report, int millisecondTimeout, CancellationToken cancellationToken = default)
    {
        // The body always returns, so at most one report is taken per call. If a report was queued
        // and two duplicates followed, its ExceptionCount is set to 3. If the cache was cleared in
        // between, the count is left unchanged.
        while (_queue.TryTake(out report, millisecondTimeout, cancellationToken))
        {
            if (_reportCache.TryGetValue(new CacheKey(report.ExceptionType, report.ExceptionStack), out int count))
            {
                report.ExceptionCount = count;
            }

            return true;
        }

        return false;
    }
    
    public void ClearDuplicateCache() => _reportCache.Clear();
    public void DisableQueuing()
    {
        // Completing the queue first stops further adds; whatever is still queued at that moment
        // is then counted as dropped.
        _queue.CompleteAdding();
        _disabled = true;

        var dropped = _queue.Count;
        _droppedReportsCounter.Increment(dropped);
        Logger.Trace($"Error report collection was disabled, {dropped} reports were dropped.");
    }
    
    /// <summary>
    /// As a record, two keys with equal strings compare equal and share one cache entry.
    /// </summary>
    private record CacheKey(string ExceptionType, string SanitizedStackTrace);
}
