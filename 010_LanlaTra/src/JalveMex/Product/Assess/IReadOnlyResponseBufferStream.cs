using System.IO;

namespace JalveMex.Product.Assess
{
    /// <summary>
    /// Stream adapter that supports read-only operations on resposnse stream buffer.
    /// </summary>
    public interface IReadOnlyResponseBufferStream
    {
        /// <summary>
        /// Returns the body bytes captured so far.
        /// </summary>
        byte[] GetCapturedBody();
    }
}
