/*
 * Contract returning the installed .NET Framework version as a Version object.
 */
using System;

namespace DalteNo.Utilities
{
    public interface INetFrameworkVersionProvider
    {
        Version GetInstalledVersion();
    }
}
