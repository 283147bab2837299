/*
 * Builds a new DebounceAction on each call, passing the action and timeout through, with a 2000 ms
 * default.
 */
using System;

namespace DalteNo
{
    public class DebounceFactory : IDebounceFactory
    {
        public DebounceAction Create(Action action, int timeoutMs = 2000)
        {
            return new DebounceAction(
                action,
                timeoutMs);
        }
    }
}
