/*
 * Exposes read-only elapsed time of a given Stopwatch; starting, stopping and resetting stay with
 * whoever created it.
 */
using System.Diagnostics;

namespace DalteNo.Wrappers {
  public class StopwatchWrapper : IStopwatch {
    private readonly Stopwatch stopwatch;
    public StopwatchWrapper(Stopwatch stopwatch) {
      this.stopwatch = stopwatch;
    }
    public long ElapsedMilliseconds => stopwatch.ElapsedMilliseconds;
    public System.TimeSpan Elapsed => stopwatch.Elapsed;
  }
}
