#if !__IOS__ && (MONO || (!SILVERLIGHT && !NETSTANDARD1_0))
namespace NLog.Internal
{
    using System;
    using System.IO;

    /// <summary>
    /// Helper for getting FileCharacteristics of a File from Win32 native code (if Windows).
    /// This allows to decouple various extended attribute APIs,
    /// like Win32 API and System.IO.FileInfo
    /// </summary>
    internal class Win32FileCharacteristicsHelper : FileCharacteristicsHelper
    {
        /// <summary>
        /// Creates new instances of <see cref="Win32FileCharacteristicsHelper"/>
        /// </summary>
        public Win32FileCharacteristicsHelper()
        {
        }

        public override FileCharacteristics GetFileCharacteristics(string fileName, FileStream fileStream)
        {
            // Use fileStream.SafeFileHandle.DangerousGetHandle() instead of fileStream.Handle,
            // so that it works with .Net 2.0
            if (fileStream != null
                && Win32FileNativeMethods.GetFileInformationByHandle(fileStream.SafeFileHandle.DangerousGetHandle(), out var fileInfo)
                )
            {
                return new FileCharacteristics(
                    DateTime.FromFileTimeUtc(fileInfo.ftCreationTime),
                    DateTime.FromFileTimeUtc(fileInfo.ftLastWriteTime),
                    fileInfo.nFileSizeLow + ((long)fileInfo.nFileSizeHigh << 32)
                    );
            }

            return null;
        }
    }
}
#endif
