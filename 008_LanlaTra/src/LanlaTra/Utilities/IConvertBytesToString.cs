/*
 * Decodes bytes with the given encoding into a string no longer than the given maximum length.
 */
using System.Text;

namespace LanlaTra.Utilities
{
    public interface IConvertBytesToString
    {
        string Truncate(byte[] bytes, Encoding encoding, int maximumStringLength);
    }
}
