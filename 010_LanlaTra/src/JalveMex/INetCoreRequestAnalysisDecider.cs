using LanlaTra.Contracts.Configuration.Sources;
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex
{
    /// <summary>
    /// Defines indicator for request analysis.
    /// </summary>
    public interface INetCoreRequestAnalysisDecider
    {
        /// <summary>
        /// Inspects the request and decides whether it is analysed and how its response is
        /// captured.
        /// </summary>
        ResponseCaptureDecision Decide(HttpRequest httpRequest);
    }
}
