/*
 * Appends the logger name through NLog's own logger-name renderer, then pads it with trailing
 * spaces up to the longest name this instance has rendered so far. Names then line up in later log
 * lines.
 */
using System.Text;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

namespace DalteNo.Logs.Internal {
    [LayoutRenderer(Name)]
    [ThreadAgnostic]
    [ThreadSafe]
    public class PaddedLoggerNameLayoutRenderer : LoggerNameLayoutRenderer {
        public new const string Name = "telrario-padded-logger";
        private readonly object _lock = new object();
        private int _maxRenderedLength;

        /// <inheritdoc />
        protected override void Append(StringBuilder builder, LogEventInfo logEvent) {
            var startIndex = builder.Length;
            base.Append(builder, logEvent);


            // The base class appends directly into the shared builder, so the length it wrote is
            // measured against the length before the call.
            var renderedLength = builder.Length - startIndex;
            var maxLength = _maxRenderedLength;

            // The widest length is read without a lock and the lock is taken only when it must
            // grow; Math.Max inside the lock keeps a wider value that another thread stored in the
            // meantime.
            if(renderedLength > maxLength) {
                lock(_lock) {
                    maxLength = _maxRenderedLength = System.Math.Max(renderedLength, _maxRenderedLength);
                }
            }

            if(maxLength <= renderedLength) {
                return;
            }

            // With a widest length of 12 and a name of 7 characters, 5 spaces follow the name.
            var paddedLength = maxLength - renderedLength;

            builder.Append(' ', paddedLength);
        }
    }
}
