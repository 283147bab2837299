/*
 * Flags the current async flow as inside a protect event while a scope object lives; only the
 * instance that switched the flag from false clears it on Dispose, so nested scopes leave it set
 * until the outer scope ends.
 */
using System;
using System.Threading;

namespace LanlaTra.Protect
{
    public sealed class ProtectScopeHelper : IDisposable
    {
        /// <summary>
        /// Each async flow sees its own value, so a flag set inside an awaited method does not
        /// change the caller's value.
        /// </summary>
        private static readonly AsyncLocal<bool> _isInsideProtectEvent = new AsyncLocal<bool>();

        private readonly bool _ownsScope;

        public static bool IsInsideProtectEvent => _isInsideProtectEvent.Value;

        public ProtectScopeHelper()
        {
            if (!_isInsideProtectEvent.Value)
            {
                _isInsideProtectEvent.Value = true;
                _ownsScope = true;
            }
        }

        public static void SetIsInsideProtectEvent(bool value)
        {
            _isInsideProtectEvent.Value = value;
        }

        public void Dispose()
        {
            if (_ownsScope)
            {
                _isInsideProtectEvent.Value = false;
            }
        }
    }
}
