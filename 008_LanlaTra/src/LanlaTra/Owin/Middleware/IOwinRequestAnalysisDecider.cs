/*
 * Decides, from an OWIN request, which ResponseCaptureDecision applies.
 */
using LanlaTra.Model;

namespace LanlaTra.Owin.Middleware
{
    using Microsoft.Owin;

    public interface IOwinRequestAnalysisDecider
    {
        ResponseCaptureDecision Decide(OwinRequest httpRequest);
    }
}
