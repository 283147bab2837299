/*
 * Tracks whether the current async flow is inside a protect scope. Constructing a helper sets the
 * flag only if it is not already set. Disposing clears it only when that same instance set it, so
 * a nested scope leaves the outer one active.
 */
namespace DalteNo.Product.Protect
{
    using System;
    using System.Threading;

    public sealed class ProtectScopeHelper : IDisposable
    {
        private static readonly AsyncLocal<bool> _isInsideProtectEvent = new AsyncLocal<bool>();
        public static bool IsInsideProtectEvent => _isInsideProtectEvent.Value;
        private readonly bool _ownsScope;

        public ProtectScopeHelper()
        {
            if (!_isInsideProtectEvent.Value)
            {
                _isInsideProtectEvent.Value = true;
                _ownsScope = true;
            }
        }

        /// <summary>
        /// Writes the flag directly and skips the ownership check, so a later Dispose of an owning
        /// instance still resets it to false.
        /// </summary>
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
