namespace Antlr4.Runtime
{
    using System.IO;
    using System.Text;

    /// <summary>
    /// An <see cref="AntlrInputStream"/> which reads its text from a file.
    /// </summary>
    public class AntlrFileStream : AntlrInputStream
    {
        /// <summary>The name of the file that this <code>ANTLRFileStream</code> reads.</summary>
        protected internal string fileName;

        /// <summary>
        /// Create a new <code>ANTLRFileStream</code> that reads the file with the default
        /// encoding detection of <see cref="File.ReadAllText(string)"/>.
        /// </summary>
        public AntlrFileStream(string fileName)
            : this(fileName, null)
        {
        }

        /// <param name="fileName">the name of the file to read.</param>
        /// <param name="encoding">
        /// the character encoding of the file
        /// or <code>null</code> to use the default encoding detection.
        /// </param>
        /// <exception cref="System.IO.IOException">if an error occurs reading from the file</exception>
        public AntlrFileStream(string fileName, Encoding encoding)
        {
            this.fileName = fileName;
            Load(fileName, encoding);
        }

        /// <exception cref="System.IO.IOException"/>
        public virtual void Load(string fileName, Encoding encoding)
        {
            // With a null name nothing is read, and data and n keep whatever values they had.
            if (fileName == null)
            {
                return;
            }

            string text;
            if (encoding != null)
                text = File.ReadAllText(fileName, encoding);
            else
                text = File.ReadAllText(fileName);

            // Must convert to char array!
            data = text.ToCharArray();
            // n is the number of characters the stream will expose.
            n = data.Length;
        }

        public override string SourceName
        {
            get
            {
                return fileName;
            }
        }
    }
}
