/*
 * Reports whether this process runs inside a Docker container, picking the check from the platform
 * that OsPlatformGetter returns. On Windows it looks for a ContainerType value under the registry
 * key System\CurrentControlSet\Control. On Linux it searches the cgroup file of process 1 for a
 * "/docker/" segment. Any other platform answers False.
 */
using System.IO;
using System.Security;
using DalteNo.Logs;
using JetBrains.Annotations;
using Microsoft.Win32;
using NLog;

namespace DalteNo.Telemetry.Getters
{
	public class IsDockerContainerGetter
	{
		private readonly OsPlatformGetter _osPlatformGetter;

		public IsDockerContainerGetter(OsPlatformGetter osPlatformGetter)
		{
			_osPlatformGetter = osPlatformGetter;
		}

		public IsDockerContainerResult IsDockerContainer()
		{
			var osPlatform = _osPlatformGetter.GetOsPlatform();
			return osPlatform switch
			{
				OsPlatformGetterResult.Windows => GetIsDockerContainerResultWindows(),
				OsPlatformGetterResult.Linux =>
					ReadProcToDetectDockerInLinux()
						? IsDockerContainerResult.True
						: IsDockerContainerResult.False,
				_ => IsDockerContainerResult.False
			};
		}

		private IsDockerContainerResult GetIsDockerContainerResultWindows()
		{
			try
			{
				using var key = Registry.LocalMachine
					.OpenSubKey(@"System\CurrentControlSet\Control");
				// A missing key and a missing value both give False.
				return key
					?.GetValue("ContainerType")
					!= null
					? IsDockerContainerResult.True
					: IsDockerContainerResult.False;
			}
			catch (SecurityException)
			{
				// Only a denied registry access gives Unknown; any other exception propagates to
				// the caller.
				return IsDockerContainerResult.Unknown;
			}
		}

		private static bool ReadProcToDetectDockerInLinux()
		{
			var proc = File.ReadAllText("/proc/1/cgroup");

			return proc.Contains("/docker/");
		}
	}
}
