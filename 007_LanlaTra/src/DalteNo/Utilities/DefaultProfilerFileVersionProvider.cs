using DalteNo.Wrappers;
using System;

namespace DalteNo.Utilities
{
	/// <summary>
	/// Default implementation for parsing a file version from a <see cref="IProcessModuleWrap"/>.
	/// </summary>
	public class DefaultProfilerFileVersionProvider : IProfilerFileVersionProvider
	{
		public Version GetFileVersion(IProcessModuleWrap module)
		{
			// The pattern match rejects both a null module and a null FileVersionInfo, returning
			// null so the caller filters that module out.
			if (module?.FileVersionInfo is IFileVersionInfoWrap fvi)
			{
				// All four file-version parts are kept, e.g. 2, 5, 1, 0 gives 2.5.1.0.
				return new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
			}
			return null;
		}
	}
}
