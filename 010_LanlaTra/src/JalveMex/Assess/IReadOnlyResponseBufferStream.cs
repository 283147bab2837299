/*
 * Exposes the response body bytes captured by a buffering stream.
 */
namespace JalveMex.Assess
{
    public interface IReadOnlyResponseBufferStream
    {
        byte[] GetCapturedBody();
    }
}
