/*
 * Background job that, on its first run, logs that startup finished and waits until the next local
 * midnight, and on every run logs the time elapsed since construction.
 */
#region

using DalteNo.Logs;
using DalteNo.Processing;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace DalteNo.Jobs
{
  public class UptimeJob : IBackgroundJob
  {
    public TimeSpan Interval { get; } = TimeSpan.FromDays(1);

    public string Name { get; } = nameof(UptimeJob);

    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(UptimeJob));
    private readonly DateTimeOffset _startupTime;

    private bool _firstExecution = true;

    public UptimeJob()
    {
      _startupTime = DateTimeOffset.Now;
    }

    public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
    {
      var now = DateTimeOffset.Now;

      if (_firstExecution)
      {
        // Cleared before the wait, so a cancelled delay is not retried on a later run; the
        // cancellation throws out of Task.Delay and skips the uptime log.
        _firstExecution = false;
        Logger.Info(() => $"The agent has completed startup initialization.");
        await SynchronizeToMidnight(cancellationToken, now);
      }

      Logger.Info(() =>
      {
        // Uses now from before the midnight wait.
        var uptime = now - _startupTime;
        return $"Current uptime is '{uptime}'.";
      });
    }

    private static async Task SynchronizeToMidnight(CancellationToken cancellationToken, DateTimeOffset now)
    {
      // Example: called at 22:30, midnight is the next day's 00:00 and the delay is 1h30m.
      var midnight = DateTimeOffset.Now.Date.AddDays(1);
      var timeToMidnight = (DateTimeOffset)midnight - now;

      Logger.Trace(() => $"Waiting '{timeToMidnight}' to sync with midnight of '{midnight}'.");
      await Task.Delay(timeToMidnight, cancellationToken);
    }
  }
}
