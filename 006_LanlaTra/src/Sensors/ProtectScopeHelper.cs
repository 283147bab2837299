/*
 * Marks, per thread, that code is running inside a protect scope; only the outermost of nested
 * instances owns the flag, so inner disposals leave it set until the outer one is disposed.
 */
using System;

namespace LanlaTra.Sensors {
    public sealed class ProtectScopeHelper : IDisposable {
        
        [ThreadStatic]
        private static bool _isInsideProtectEvent;
        private readonly bool _ownsScope;

        public static bool IsInsideProtectEvent => _isInsideProtectEvent;

        public ProtectScopeHelper() {
            if (!_isInsideProtectEvent) {
                _isInsideProtectEvent = true;
                _ownsScope = true;
            }
        }

        public void Dispose() {
            if (_ownsScope) {
                _isInsideProtectEvent = false;
            }
        }
    }
}
