/*
 * Adapts a FileVersionInfo to the wrapper interface, exposing its major, minor, build and private
 * version parts.
 */
using System.Diagnostics;

namespace DalteNo.Wrappers
{
	/// <inheritdoc cref="IFileVersionInfoWrap" />
	public class FileVersionInfoWrap : IFileVersionInfoWrap
	{
		/// <summary>
		/// May be null; each part property then reads 0 through the ?. and ?? fallback.
		/// </summary>
		private readonly FileVersionInfo _fileVersion;

		/// <inheritdoc cref="IFileVersionInfoWrap" />
		public FileVersionInfoWrap(FileVersionInfo fileVersion)
		{
			// Null is accepted here, giving a version of 0.0.0.0.
			_fileVersion = fileVersion;
		}

		/// <inheritdoc cref="IFileVersionInfoWrap.FileMajorPart" />
		public int FileMajorPart => _fileVersion?.FileMajorPart ?? 0;
		
		/// <inheritdoc cref="IFileVersionInfoWrap.FileMinorPart" />
		public int FileMinorPart => _fileVersion?.FileMinorPart ?? 0;
		
		/// <inheritdoc cref="IFileVersionInfoWrap.FileBuildPart" />
		public int FileBuildPart => _fileVersion?.FileBuildPart ?? 0;
		
		/// <inheritdoc cref="IFileVersionInfoWrap.FilePrivatePart" />
		public int FilePrivatePart => _fileVersion?.FilePrivatePart ?? 0;
	}
}
