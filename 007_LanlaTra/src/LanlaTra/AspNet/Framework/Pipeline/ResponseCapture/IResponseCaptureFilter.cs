/*
 * Declares one method that returns a captured response body as bytes.
 */
namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
    public interface IResponseCaptureFilter
    {
        byte[] GetCapturedBody();
    }
}
