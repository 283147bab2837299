using Microsoft.AspNetCore.Http;
using NLog;
using System;

namespace JalveMex.Utilities
{
  public static class HttpRequestExtensions
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Reads the request protocol without letting one known Kestrel failure escape to the caller.
    /// </summary>
    public static string ProtocolSafe(this HttpRequest httpRequest)
    {
      try
      {
        return httpRequest.Protocol;
      }
      catch (ArgumentOutOfRangeException aoor)
      {
        // see https://github.com/dotnet/aspnetcore/issues/14219
        // Kestrel can hit this exception when a protocol version is formatted incorrectly
        Logger.Trace(aoor, "Unable to accees protocol version. Assuming a protocol version of 'HTTP/0.9'.");
      }

      // Reached only after the ArgumentOutOfRangeException above, so callers see "HTTP/0.9" when
      // the version cannot be read.
      return "HTTP/0.9";
    }
  }
}
