/*
 * Decides, for each ASP.NET Core request, which response capture decision applies.
 */
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Framework
{
    public interface INetCoreRequestAnalysisDecider
    {
        ResponseCaptureDecision Decide(HttpRequest httpRequest);
    }
}
