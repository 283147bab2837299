/*
 * Signature of the next analysis step: the HTTP context, the capture decision and the application
 * callback.
 */
using System;
using System.Threading.Tasks;
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex
{
    public delegate Task NextAnalysisDelegate(HttpContext context, ResponseCaptureDecision responseCaptureDecision,
        Func<Task> app);
}
