/*
 * Marks per thread that a protect event is running; only the outermost instance sets and later
 * clears the flag, so nested scopes leave it set.
 */
using System;

namespace LanlaTra.Protect
{
  public sealed class ProtectScopeHelper : IDisposable
  {
    [ThreadStatic] private static bool isInsideProtectEvent = false;

    public static bool IsInsideProtectEvent => isInsideProtectEvent;

    private readonly bool ownsScope;

    public ProtectScopeHelper()
    {
      if (isInsideProtectEvent) return;

      isInsideProtectEvent = true;
      ownsScope = true;
    }

    public void Dispose()
    {
      if (!ownsScope) return;

      isInsideProtectEvent = false;
    }
  }
}
