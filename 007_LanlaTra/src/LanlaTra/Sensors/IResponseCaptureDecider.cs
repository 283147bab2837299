/*
 * Lets callers register a URL path that response capture should ignore.
 */
namespace LanlaTra.Sensors
{
	public interface IResponseCaptureDecider
	{
		void AddIgnorePathUrl(string url);
	}
}
