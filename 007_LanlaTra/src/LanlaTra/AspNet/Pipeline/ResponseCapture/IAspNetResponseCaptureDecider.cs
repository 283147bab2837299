/*
 * Adds a capture decision made from an ASP.NET HttpContextBase and a flag saying whether the
 * request is analyzed.
 */
using System.Web;
using LanlaTra.Model;
using LanlaTra.Sensors;

namespace LanlaTra.AspNet.Pipeline.ResponseCapture
{
	public interface IAspNetResponseCaptureDecider : IResponseCaptureDecider
	{
		ResponseCaptureDecision Decide(HttpContextBase httpContext, bool shouldAnalyzeRequest);
	}
}
