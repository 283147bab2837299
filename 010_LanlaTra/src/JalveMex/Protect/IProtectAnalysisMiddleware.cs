/*
 * Contract for a protect-stage middleware step that takes the next analysis delegate plus that
 * delegate's own inputs.
 */
using System;
using System.Threading.Tasks;
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Protect
{
    public interface IProtectAnalysisMiddleware
    {
        Task Process(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app);
    }
}
