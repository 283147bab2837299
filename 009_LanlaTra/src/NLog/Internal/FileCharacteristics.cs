#if (MONO || (!SILVERLIGHT && !NETSTANDARD1_0)) && !__ANDROID__ && !__IOS__
namespace NLog.Internal
{
    /// <summary>
    /// Hold FileCharacteristics of a File
    /// </summary>
    internal class FileCharacteristics
    {
        /// <summary>
        /// Gets or sets the creation time.
        /// </summary>
        /// <value>
        /// The creation time.
        /// </value>
        public System.DateTime CreationTimeUtc { get; private set; }

        /// <summary>
        /// Gets or sets the last write time.
        /// </summary>
        /// <value>
        /// The last write time.
        /// </value>
        public System.DateTime LastWriteTimeUtc { get; private set; }

        /// <summary>
        /// Gets or sets the length of the file.
        /// </summary>
        /// <value>
        /// The length of the file.
        /// </value>
        public long FileLength { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileCharacteristics"/> class.
        /// </summary>
        public FileCharacteristics(System.DateTime creationTimeUtc, System.DateTime lastWriteTimeUtc, long fileLength)
        {
            this.CreationTimeUtc = creationTimeUtc;
            this.LastWriteTimeUtc = lastWriteTimeUtc;
            this.FileLength = fileLength;
        }
    }
}
#endif
