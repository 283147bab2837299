/*
 * Finds a MAC address for this machine by running a system tool and taking the first non-zero
 * MAC-shaped token from its output. Windows runs getmac.exe. Other platforms run "ifconfig -a" and
 * fall back to "ip link" when ifconfig exits nonzero or is not installed. When no tool can be
 * found, the first address from the NetworkInterface list is used instead. A tool that exits
 * nonzero, or output with no usable token, gives null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Utilities;

namespace DalteNo.Telemetry.Getters
{
	public class MacAddressGetter : IMacAddressGetter
	{
		/// <summary>
		/// Matches six pairs of letters or digits joined by colons or dashes, case-insensitively,
		/// e.g. "0A-1B-2C-3D-4E-5F" or "0a:1b:2c:3d:4e:5f".
		/// </summary>
		private const string MacRegex = "(?:[a-z0-9]{2}[:\\-]){5}[a-z0-9]{2}";
		/// <summary>
		/// All-zero tokens such as "00:00:00:00:00:00" are never chosen.
		/// </summary>
		private const string ZeroRegex = "(?:00[:\\-]){5}00";

		/// <summary>
		/// Win32 error code for file not found, carried by the Win32Exception that Process.Start
		/// throws when the executable is missing.
		/// </summary>
		private const int ErrorFileNotFound = 0x2;

		private readonly OsPlatformGetter _osPlatformGetter;

		public MacAddressGetter(OsPlatformGetter osPlatformGetter)
		{
			_osPlatformGetter = osPlatformGetter;
		}

		public async Task<string> GetMacAddressAsync(CancellationToken cancellationToken = default)
		{
			try
			{
				var output = await GetShellOutMacAddressOutput(cancellationToken);
				return ParseMacAddress(output);
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				// Only a missing executable leads to the interface fallback; other Win32 errors
				// and cancellation propagate.
				if (ex.NativeErrorCode == ErrorFileNotFound)
				{
					return GetMacAddressByNetworkInterface();
				}

				throw;
			}
		}

		private static string ParseMacAddress(string shellOutput)
		{
			string macAddress = null;
			if (shellOutput == null)
			{
				return macAddress;
			}

			var regex = new Regex(MacRegex, RegexOptions.IgnoreCase);

			var matches = regex.Matches(shellOutput);
			foreach (Match match in matches)
			{
				// The first non-zero match wins. For example, output listing "00-00-00-00-00-00"
				// and then "0A-1B-2C-3D-4E-5F" yields the second token; if every match is zero,
				// the result stays null.
				if (!Regex.IsMatch(match.Value, ZeroRegex))
				{
					macAddress = match.Value;
					break;
				}
			}

			return macAddress;
		}

		private static async Task<string> GetIpCommandOutput(CancellationToken cancellationToken)
		{
			var standardOutputBuilder = new StringBuilder();

			var processStartInfo = new ProcessStartInfo
			{
				FileName = "ip",
				Arguments = "link",
				UseShellExecute = false
			};

			var exitCode =
				await ExecuteAndCaptureOutputAsync(processStartInfo, standardOutputBuilder, cancellationToken);
			// A nonzero exit gives null, which ParseMacAddress passes through as a null address.
			return exitCode == 0 ? standardOutputBuilder.ToString() : null;
		}

		private async Task<string> GetShellOutMacAddressOutput(CancellationToken cancellationToken)
		{
			StringBuilder standardOutputBuilder;

			if (_osPlatformGetter.GetOsPlatform() == OsPlatformGetterResult.Windows)
			{
				standardOutputBuilder = new StringBuilder();

				var windowsProcessStartInfo = new ProcessStartInfo
				{
					FileName = "getmac.exe",
					UseShellExecute = false
				};

				var exitCode =
					await ExecuteAndCaptureOutputAsync(windowsProcessStartInfo, standardOutputBuilder,
						cancellationToken);
				return exitCode == 0 ? standardOutputBuilder.ToString() : null;
			}

			try
			{
				standardOutputBuilder = new StringBuilder();

				var unixProcessStartInfo = new ProcessStartInfo
				{
					FileName = "ifconfig",
					Arguments = "-a",
					UseShellExecute = false
				};

				var exitCode = await ExecuteAndCaptureOutputAsync(unixProcessStartInfo, standardOutputBuilder,
					cancellationToken);
				// ifconfig output is used only on exit code 0; otherwise ip link is tried.
				if (exitCode == 0)
				{
					return standardOutputBuilder.ToString();
				}

				return await GetIpCommandOutput(cancellationToken);
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				// ifconfig is not installed, so ip link is tried. If ip is missing too, its
				// Win32Exception escapes to GetMacAddressAsync, which then uses the interface
				// list.
				if (ex.NativeErrorCode == ErrorFileNotFound)
				{
					return await GetIpCommandOutput(cancellationToken);
				}

				throw;
			}
		}

		private static string GetMacAddressByNetworkInterface()
		{
			return GetMacAddressesByNetworkInterface().FirstOrDefault();
		}

		private static List<String> GetMacAddressesByNetworkInterface()
		{
			var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			var macAddresses = new List<String>();

			// With no interfaces the list holds one empty string, so the fallback returns ""
			// rather than null.
			if (networkInterfaces.Length < 1)
			{
				macAddresses.Add(string.Empty);
				return macAddresses;
			}

			foreach (var networkInterface in networkInterfaces)
			{
				var macBytes = networkInterface.GetPhysicalAddress().GetAddressBytes();
				// Bytes become upper-case hex joined by dashes, e.g. {0x0A, 0x1B} gives "0A-1B".
				// An interface with no physical address adds an empty string.
				macAddresses.Add(string.Join("-", macBytes.Select(x => x.ToString("X2"))));
				// At most ten addresses are collected.
				if (macAddresses.Count >= 10)
				{
					break;
				}
			}

			return macAddresses;
		}

		private static async Task<int> ExecuteAndCaptureOutputAsync(
			ProcessStartInfo processStartInfo,
			StringBuilder standardOutputBuilder,
			CancellationToken cancellationToken)
		{
			// These are forced on because OutputDataReceived fires only for redirected output, and
			// redirection requires the process to start without the shell.
			processStartInfo.RedirectStandardOutput = true;
			processStartInfo.UseShellExecute = false;

			using var process = new Process
			{
				StartInfo = processStartInfo
			};

			// Each line is appended with a newline. The final event at end of stream has null Data
			// and adds an empty line.
			process.OutputDataReceived += (sender, args) => standardOutputBuilder.AppendLine(args.Data);
			process.Start();
			process.BeginOutputReadLine();

			// Cancellation throws here instead of returning an exit code.
			await process.WaitForExitAsync(cancellationToken);

			return process.ExitCode;
		}
	}
}
