using LanlaTra.Model;
using LanlaTra.Owin.Framework;
using Microsoft.Owin;

namespace LanlaTra.Owin.Framework
{
    /// <summary>
    /// Decides, from the incoming request alone, which response capture decision the analysis
    /// middlewares receive.
    /// </summary>
    public interface IOwinRequestAnalysisDecider
    {
        /// <summary>
        /// Determine if the AppSensorResponseCaptureDecision needs to be modified based off the httpRequest
        /// </summary>
        /// <param name="httpRequest">http request Entering this part of the middle ware. needed to forward to children of decier</param>
        ResponseCaptureDecision Decide(
            IOwinRequest httpRequest);
    }
}
