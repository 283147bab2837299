/*
 * Returns the installed .NET Framework version as a System.Version.
 */
using System;

namespace DalteNo.Utilities
{
	public interface INetFrameworkVersionProvider
	{
		Version GetInstalledVersion();
	}
}
