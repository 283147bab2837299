/*
 * Async step in an analysis chain, given the HTTP context, the capture decision and the app
 * continuation.
 */
using System;
using System.Threading.Tasks;
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Framework
{
    public delegate Task NextAnalysisDelegate(HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app);
}
