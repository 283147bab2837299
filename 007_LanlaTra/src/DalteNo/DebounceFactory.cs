/*
 * Builds DebounceAction instances, using a 2000 ms timeout when the caller gives none.
 */
using System;

namespace DalteNo;

public class DebounceFactory : IDebounceFactory
{
  public DebounceAction Create(Action action, int timeoutMs = 2000)
  {
    return new DebounceAction(action, timeoutMs);
  }
}
