/*
 * Finds one MAC address for the machine to serve as a unique id, computing it once and caching it
 * behind a semaphore. On Windows it runs getmac; elsewhere it runs `ifconfig -a` and falls back to
 * `ip link`. The captured output is scanned for the first address that is not all zeros. If a tool
 * cannot be launched because the file is missing, the address comes from the .NET network
 * interface list instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Utilities;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
{
  public class MacAddressGetter : IUniqueIdGetter
  {
    /// <summary>
    /// Six pairs of characters joined by colons or dashes; matching is case-insensitive.
    /// </summary>
    private const string MacRegex = "(?:[a-z0-9]{2}[:\\-]){5}[a-z0-9]{2}";
    private const string ZeroRegex = "(?:00[:\\-]){5}00";
    /// <summary>
    /// Native error code Process.Start reports when the executable cannot be found.
    /// </summary>
    private const int ErrorFileNotFound = 2;

    /// <summary>
    /// Serializes callers so only one lookup runs at a time and the cache is written once.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);
    private readonly OsPlatformGetter _osPlatformGetter;
    private string _macAddressCache;

    public MacAddressGetter(OsPlatformGetter osPlatformGetter)
    {
      _osPlatformGetter = osPlatformGetter;
    }

    public async Task<string> GetUniqueIdAsync(CancellationToken cancellationToken = default)
    {
      // Waiting happens before the try block, so cancellation here propagates without a Release.
      await _cacheLock.WaitAsync(cancellationToken);
      try
      {
        // A null result is not cached, so a later call retries the whole lookup.
        if (_macAddressCache == null) _macAddressCache = await GetMacAddressCore(cancellationToken);
        return _macAddressCache;
      }
      catch (TaskCanceledException)
      {
        throw;
      }
      catch (Exception)
      {
        return null;
      }
      finally
      {
        _cacheLock.Release();
      }
    }

    private async Task<string> GetMacAddressCore(CancellationToken cancellationToken)
    {
      try
      {
        var shellOutputOrNull = await GetShellOutMacAddressOutput(cancellationToken);
        return ParseMacAddress(shellOutputOrNull);
      }
      catch (Win32Exception exception)
      {
        // A missing tool switches to the interface list; other launch errors give null.
        if (exception.NativeErrorCode == ErrorFileNotFound) return GetMacAddressByNetworkInterface();
        return null;
      }
    }

    private static string ParseMacAddress(string shellOutput)
    {
      string foundMac = null;
      // Takes the first match that is not all zeros, so for output listing 00-00-00-00-00-00
      // before 0A-1B-2C-3D-4E-5F the second address is returned.
      foreach (Match match in Regex.Matches(shellOutput, MacRegex, RegexOptions.IgnoreCase))
      {
        if (Regex.IsMatch(match.Value, ZeroRegex)) continue;

        foundMac = match.Value;
        break;
      }

      return foundMac;
    }

    private async Task<string> GetShellOutMacAddressOutput(CancellationToken cancellationToken)
    {
      var telrarioPlatform = _osPlatformGetter.GetOsPlatform();

      if (telrarioPlatform == OsPlatformGetterResult.Windows)
      {
        var standardOutputBuilder = new StringBuilder();

        var getMacWindows = new ProcessStartInfo
        {
          FileName = "getmac.exe",
          UseShellExecute = false
        };

        var result = await ExecuteAndCaptureOutputAsync(getMacWindows, standardOutputBuilder, cancellationToken);

        // A nonzero exit code from getmac gives null, with no further fallback on Windows.
        return result == 0 ? standardOutputBuilder.ToString() : null;
      }

      try
      {
        var standardOutputBuilder = new StringBuilder();

        var getIpLinux = new ProcessStartInfo
        {
          FileName = "ifconfig",
          Arguments = "-a",
          UseShellExecute = false
        };

        var result = await ExecuteAndCaptureOutputAsync(getIpLinux, standardOutputBuilder, cancellationToken);

        // A nonzero exit code falls through to `ip link`, just as a missing ifconfig does.
        if (result == 0) return standardOutputBuilder.ToString();

        return await GetIpCommandOutput(cancellationToken);
      }
      catch (Win32Exception exception)
      {
        if (exception.NativeErrorCode == ErrorFileNotFound) return await GetIpCommandOutput(cancellationToken);
        // Other launch errors reach GetMacAddressCore, which returns null for them.
        throw;
      }
    }

    private static string GetMacAddressByNetworkInterface()
    {
      return GetMacAddressesByNetworkInterface().FirstOrDefault();
    }

    private static List<string> GetMacAddressesByNetworkInterface()
    {
      var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

      var firstTen = new List<string>();

      // With no interfaces, the list holds one empty string, so the caller gets "" rather than
      // null.
      if (networkInterfaces.Length < 1)
      {
        firstTen.Add(string.Empty);
        return firstTen;
      }

      for (var i = 0; i < networkInterfaces.Length; i++)
      {
        var address = networkInterfaces[i].GetPhysicalAddress().GetAddressBytes();
        // Formats each byte as two uppercase hex digits joined by dashes, so the bytes 0A 1B
        // become "0A-1B"; an interface without an address adds "".
        firstTen.Add(string.Join("-", address.Select(x => x.ToString("X2"))));
        var firstTenCount = firstTen.Count;
        // Stops once ten addresses are collected.
        if (firstTenCount < 10) continue;
        break;
      }

      return firstTen;
    }

    private static async Task<string> GetIpCommandOutput(CancellationToken cancellationToken)
    {
      var standardOutputBuilder = new StringBuilder();

      var getIpLinux = new ProcessStartInfo
      {
        FileName = "ip",
        Arguments = "link",
        UseShellExecute = false
      };

      var result = await ExecuteAndCaptureOutputAsync(getIpLinux, standardOutputBuilder, cancellationToken);

      return result == 0
        ? standardOutputBuilder.ToString()
        : null;
    }

    private static async Task<int> ExecuteAndCaptureOutputAsync(ProcessStartInfo processStartInfo,
      StringBuilder standardOutputBuilder, CancellationToken cancellationToken)
    {
      // Each output line is appended; the final callback carries null data and adds only a
      // newline.
      void OutputHandler(object sender, DataReceivedEventArgs args) => standardOutputBuilder.AppendLine(args.Data);

      // Redirection must be on, and shell execution off, before Start for BeginOutputReadLine to
      // work.
      processStartInfo.RedirectStandardOutput = true;
      processStartInfo.CreateNoWindow = true;
      processStartInfo.UseShellExecute = false;

      using var process = new Process();
      process.StartInfo = processStartInfo;
      process.OutputDataReceived += OutputHandler;

      process.Start();
      // Asynchronous reading has to begin after Start, otherwise output events are not raised.
      process.BeginOutputReadLine();

      await process.WaitForExitAsync(cancellationToken);

      return process.ExitCode;
    }
  }
}
