#if !__IOS__ && (MONO || (!SILVERLIGHT && !NETSTANDARD1_0))
namespace NLog.Internal
{
    using System.IO;

    /// <summary>
    /// Helper for getting FileCharacteristics of a File.
    /// This allows to decouple various extended attribute APIs,
    /// like Win32 API and System.IO.FileInfo
    /// </summary>
    internal class PortableFileCharacteristicsHelper : FileCharacteristicsHelper
    {
        /// <summary>
        /// Creates new instances of <see cref="PortableFileCharacteristicsHelper"/>
        /// </summary>
        public PortableFileCharacteristicsHelper()
        {
        }

        /// <summary>
        /// Gets the file characteristics.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="fileStream">The file stream.</param>
        /// <returns>A <see cref="FileCharacteristics"/> or null</returns>
        public override FileCharacteristics GetFileCharacteristics(string fileName, FileStream fileStream)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                FileInfo fileInfo = new FileInfo(fileName);
                if (fileInfo.Exists)
                {
#pragma warning disable CS0618
                    return new FileCharacteristics(
                        FileInfoExt.GetCreationTimeUtc(fileInfo),
                        FileInfoExt.GetLastWriteTimeUtc(fileInfo),
                        fileInfo.Length);
#pragma warning restore CS0618
                }
            }

            return null;
        }
    }
}
#endif
