/*
 * Marks, per thread, that code is running inside a protect event. Only the outermost instance sets
 * the ThreadStatic flag and clears it on Dispose, so nested using blocks leave the outer scope
 * marked.
 */
using System;

namespace LanlaTra.Protect
{
    public sealed class ProtectScopeHelper : IDisposable
    {
        [ThreadStatic]
        private static bool _isInsideProtectEvent;

        private readonly bool _ownsScope;

        public static bool IsInsideProtectEvent => _isInsideProtectEvent;

        public ProtectScopeHelper()
        {
            if (!_isInsideProtectEvent)
            {
                _isInsideProtectEvent = true;
                _ownsScope = true;
            }
        }

        public void Dispose()
        {
            if (_ownsScope)
            {
                _isInsideProtectEvent = false;
            }
        }
    }
}
