/*
 * Warns about .NET runtimes in limited support. When the process is interactive and the runtime
 * version starts with "3." or "5.", a fixed notice is written to both the log and the console.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using NLog;
using System;

namespace JalveMex.Utilities
{
  public class NetCoreEndOfLifeNotifier : INetCoreEndOfLifeNotifier
  {
    private static readonly ILogger Logger = NLogManager.CreateLogger("NetCoreEndOfLifeNotifier");
    private readonly IRuntimeUtil _runtimeUtil;
    private readonly IConsoleWrap _consoleWrap;
    private readonly IEnvironmentWrap _environmentWrap;

    public NetCoreEndOfLifeNotifier(IRuntimeUtil runtimeUtil, IConsoleWrap consoleWrap, IEnvironmentWrap environmentWrap)
    {
      _runtimeUtil = runtimeUtil;
      _consoleWrap = consoleWrap;
      _environmentWrap = environmentWrap;
    }

    /// <summary>
    /// Best-effort: any exception, including one from the runtime or environment wrappers, is
    /// swallowed, so the notice never disrupts the caller.
    /// </summary>
    public void WriteVersionNotification()
    {
      try
      {
        var netCoreVersion = _runtimeUtil.NetCoreVersion;
        // The null check runs before IsVersionInLimitedSupport, which would throw on a null
        // version.
        if (_environmentWrap.UserInteractive && !(netCoreVersion is null) && IsVersionInLimitedSupport(netCoreVersion))
        {
          var message = "Detected that the .NET Runtime version '" + netCoreVersion + "' is no longer supported by Microsoft. Microsoft support for .NET 5.0 ended on May 10th, 2022 and support for .NET Core 3.1 ended on December 13th, 2022. Fabrikam support for .NET 5.0 and .NET Core 3.1 entered limited support with .NET Core agent version 3.0.0. Under limited support, Fabrikam will only solve problems that can be reproduced under supported language versions. Fabrikam strongly recommends upgrading your applications to a supported version of .NET.";
          Logger.Warn(message);
          _consoleWrap.WriteLine(message);
        }
      }
      catch { }
    }

    /// <summary>
    /// Plain prefix test: "3.1.32" and "5.0.17" return true, while "6.0.0" and "30.0" return false.
    /// </summary>
    public bool IsVersionInLimitedSupport(string version)
    {
      bool isNetCore3 = version.StartsWith("3.");
      if (isNetCore3)
      {
        return true;
      }

      bool isNetCore5 = version.StartsWith("5.");
      if (isNetCore5)
      {
        return true;
      }

      return false;
    }
  }
}
