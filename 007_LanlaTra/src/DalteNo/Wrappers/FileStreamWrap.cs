using System.IO;
using Microsoft.Win32.SafeHandles;

namespace DalteNo.Wrappers
{
	/// <inheritdoc cref="IFileStreamWrap" />
	public class FileStreamWrap : IFileStreamWrap
	{
		private readonly FileStream _stream;
		
		/// <inheritdoc cref="IFileStreamWrap.SafeFileHandle" />
		public SafeFileHandle SafeFileHandle => _stream.SafeFileHandle;

		/// <summary>
		/// Wraps <see cref="FileStream"/>
		/// </summary>
		/// <param name="stream">The original file stream</param>
		public FileStreamWrap(FileStream stream)
		{
			// The wrapper owns the stream: disposing the wrapper disposes it.
			_stream = stream;
		}

		/// <inheritdoc cref="IFileStreamWrap.Dispose" />
		public void Dispose()
		{
			_stream.Dispose();
		}
	}
}
