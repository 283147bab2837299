using System.Text;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Converts byte array into a string making sure not to return a string bigger than
    /// the specified maximum string length
    /// </summary>
    public interface IConvertBytesToString
    {
        /// <summary>
        /// The result is never longer than maximumStringLength characters.
        /// </summary>
        string Truncate(byte[] bytes, Encoding encoding, int maximumStringLength);
    }
}
