/*
 * NLog filter that collapses runs of identical consecutive events: the first repeat passes,
 * further repeats are ignored, and the next event let through carries a count prefix.
 */
using System;
using System.Threading;
using NLog;
using NLog.Filters;
using NLog.Layouts;

namespace DalteNo.Logs.Internal.Filters
{
  public class RepeatedMessageFilter : LayoutBasedFilter
  {
    /// <summary>
    /// A mutable struct, so it stays a non-readonly field and Enter and Exit act on the same
    /// instance.
    /// </summary>
    private SpinLock _spinLock;

    public int MaxMessagesToSuppress { get; set; } = 100;

    private LogEventInfo _lastEvent = new LogEventInfo();
    private int _repeatedCount;

    public RepeatedMessageFilter()
    {
      Layout = "";
    }

    protected override FilterResult Check(LogEventInfo currentEvent)
    {
      return CheckImplementation(currentEvent);
    }

    public FilterResult CheckImplementation(LogEventInfo currentEvent)
    {
      var lockTaken = false;
      try
      {
        _spinLock.Enter(ref lockTaken);

        // If the new event has no exception, exceptions are not compared; otherwise both need
        // exceptions of equal type and message.
        var eventsAreSame = currentEvent.Exception != null
                            ? _lastEvent.Exception != null
                              && _lastEvent.Exception.GetType() == currentEvent.Exception.GetType()
                              && String.Equals(_lastEvent.Exception.Message, currentEvent.Exception.Message)
                            : true;

        if (eventsAreSame
            && string.Equals(_lastEvent.FormattedMessage, currentEvent.FormattedMessage, StringComparison.Ordinal)
            && string.Equals(_lastEvent.LoggerName, currentEvent.LoggerName, StringComparison.Ordinal)
            && _lastEvent.Level == currentEvent.Level)
        {
          _repeatedCount++;

          // With the default 100: count 1 passes, 2 to 99 are ignored, and 100 falls through, is
          // logged with the prefix and starts a new run.
          if (_repeatedCount <= 1 || _repeatedCount >= MaxMessagesToSuppress)
          {
            if (_repeatedCount < MaxMessagesToSuppress)
            {
              return FilterResult.Neutral;
            }
          }
          else
          {
            return FilterResult.Ignore;
          }
        }

        // Example: six identical events then a different one give counts up to 5, so the different
        // event reads '(Last message was repeated 5 times) ...'.
        if (_repeatedCount > 1)
        {
          currentEvent.Message =
            $"(Last message was repeated {_repeatedCount} times) {currentEvent.Message}";
        }

        _repeatedCount = 0;
        _lastEvent = currentEvent;
      }
      finally
      {
        if (lockTaken)
        {
          _spinLock.Exit(false);
        }
      }

      return FilterResult.Neutral;
    }
  }
}
