#if (MONO || (!SILVERLIGHT && !NETSTANDARD1_0)) && !__ANDROID__ && !__IOS__
namespace NLog.Internal
{
    using System;
    using System.IO;

    internal abstract class FileCharacteristicsHelper
    {
        public static FileCharacteristicsHelper CreateHelper(bool forcedManaged)
        {
            if (!forcedManaged)
            {
                if (PlatformDetector.IsWin32 && !PlatformDetector.IsMono)
                {
                    // On Windows we can avoid File-API if we are not running mono
                    return new Win32FileCharacteristicsHelper();
                }
            }

            return new PortableFileCharacteristicsHelper();
        }

        public static DateTime? ValidateFileCreationTime<T>(T fileInfo, Func<T, DateTime?> primary, Func<T, DateTime?> fallback, Func<T, DateTime?> finalFallback = null)
        {
            DateTime? fileCreationTimeUtc = primary(fileInfo);
            if (fileCreationTimeUtc != null)
            {
                // File creation-time under 1980 would assume invalid
                if (fileCreationTimeUtc.Value.Year < 1980 && !PlatformDetector.IsWin32)
                {
                    fileCreationTimeUtc = fallback(fileInfo);

                    if (finalFallback != null)
                    {
                        if (fileCreationTimeUtc == null || fileCreationTimeUtc.Value.Year < 1980)
                        {
                            fileCreationTimeUtc = finalFallback(fileInfo);
                        }
                    }
                }
            }
            return fileCreationTimeUtc;
        }

        public abstract FileCharacteristics GetFileCharacteristics(string fileName, FileStream fileStream);
    }
}
#endif
