/*
 * Contract for an assess-stage middleware step that receives the next analysis delegate, the HTTP
 * context, the capture decision and the application callback.
 */
using System;
using System.Threading.Tasks;
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Assess
{
    public interface IAssessAnalysisMiddleware
    {
        Task Process(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision,
            Func<Task> app);
    }
}
