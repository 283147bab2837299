using System;
using System.Security;
using Microsoft.Win32;

namespace DalteNo.Telemetry.Getters
{
	public class InstallationTypeGetter
	{
		private readonly OsPlatformGetter _osPlatformGetter;

		public InstallationTypeGetter(OsPlatformGetter osPlatformGetter)
		{
			_osPlatformGetter = osPlatformGetter;
		}

		public string GetInstallationType()
		{
			// An empty string off Windows, where the registry is not read.
			if (_osPlatformGetter.GetOsPlatform() != OsPlatformGetterResult.Windows)
			{
				return "";
			}

			try
			{
				// Returns "Client" for regular versions of Windows, and "Server" on server versions of Windows. Ex: "Client" for Windows 10 Home.
				return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", "");
			}
			catch (Exception)
			{
				// Any registry error yields an empty string. If the key itself is missing,
				// GetValue returns null instead of the "" default.
				return "";
			}
		}
	}
}
