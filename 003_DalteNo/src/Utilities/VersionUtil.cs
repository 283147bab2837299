using System;
using System.Reflection;
using System.Linq;

namespace DalteNo.Utilities
{
	public static class VersionUtil
	{
		/// <summary>
		/// Null until the first read of CurrentVersion; once set it is never reset.
		/// </summary>
		private static Version _currentVersion = null;
		public static Version CurrentVersion
		{
			get
			{
				if (_currentVersion == null)
				{
					try
					{
						_currentVersion = typeof(VersionUtil).Assembly?.GetName()?.Version;

						if (_currentVersion == null)
						{
							_currentVersion = new Version(1, 0, 0, 0);
						}
					}
					catch (NullReferenceException n)
					{
						_currentVersion = new Version(1, 0, 0, 0);
						Logging.LogError("NullReferenceException getting current version from entry assembly:{0}", n);
					}

				}

				return _currentVersion;
			}
		}
	}
}
