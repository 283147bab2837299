/*
 * Forwards Current and StartNew straight to StackExchange MiniProfiler, giving startup code one
 * static entry point; AggressiveInlining asks the JIT to inline both calls.
 */
using System.Runtime.CompilerServices;
using StackExchange.Profiling;

namespace DalteNo.DiagnosticTimings
{
  public static class StartupTelrarioMiniProfiler
  {
    public static MiniProfiler Current
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => MiniProfiler.Current;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static MiniProfiler StartNew(string profilerName = null)
    {
      return MiniProfiler.StartNew(profilerName);
    }
  }
}
