/*
 * Marks, per thread, that a RASP event is being handled, so nested hooked calls can be detected
 * and skipped.
 */
namespace LanlaTra.Sensors
{
    public sealed class RaspScopeHelper : System.IDisposable
    {
        [System.ThreadStatic]
        static bool _isInsideRaspEvent;

        /// <summary>
        /// True only for the instance that set the flag, so disposing a nested scope leaves the
        /// outer one active.
        /// </summary>
        readonly bool _ownsScope;

        public static bool IsInsideRaspEvent
        {
            get { return _isInsideRaspEvent; }
        }


        public RaspScopeHelper()
        {
            if (!_isInsideRaspEvent)
            {
                _isInsideRaspEvent = true;
                this._ownsScope = true;
            }
        }

        #region IDisposable implementation

        public void Dispose()
        {
            if (_ownsScope)
            {
                _isInsideRaspEvent = false;
            }
        }

        #endregion
    }
}
