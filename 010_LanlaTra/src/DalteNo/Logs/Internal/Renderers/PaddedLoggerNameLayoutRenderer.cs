#region

using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using System;
using System.Text;

#endregion

namespace DalteNo.Logs.Internal.Renderers
{
  /// <summary>
  /// Even though this is a tiny performance win in a high volume scenario, this is a good pattern to know about. Only
  /// acquire a lock when you aren't sure if you're going to use it.
  /// </summary>
  [LayoutRenderer(Name)]
  [ThreadAgnostic]
  [ThreadSafe]
  public class PaddedLoggerNameLayoutRenderer : LoggerNameLayoutRenderer
  {
    public const string Name = "telrario-padded-logger";

    private readonly object _lock = new object();

    private int _maxRenderedLength;

    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
      var startIndex = builder.Length;
      base.Append(builder, logEvent);
      var endIndex = builder.Length;

      var renderedLength = endIndex - startIndex;

      // Reading the field once without the lock avoids locking for the common case where the name
      // is no longer than any seen before.
      var maxRenderedLength = _maxRenderedLength;
      if (maxRenderedLength < renderedLength)
      {
        lock (_lock)
        {
          // Math.Max under the lock keeps the maximum from shrinking when two threads race to
          // raise it.
          _maxRenderedLength = Math.Max(renderedLength, _maxRenderedLength);
          maxRenderedLength = _maxRenderedLength;
        }
      }

      // Pads to the longest name seen so far: with a maximum of 12, a 9-character name gets 3
      // spaces. Earlier lines may be narrower.
      if (maxRenderedLength > renderedLength)
      {
        var spaceCount = maxRenderedLength - renderedLength;
        builder.Append(' ', spaceCount);
      }
    }
  }
}
