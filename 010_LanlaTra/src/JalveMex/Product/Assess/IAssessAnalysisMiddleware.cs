/*
 * Assess middleware whose Process receives the next analysis delegate together with that
 * delegate's own three arguments.
 */
using LanlaTra.Model;
using JalveMex.Framework;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace JalveMex.Product.Assess
{
    public interface IAssessAnalysisMiddleware
    {
        Task Process(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app);
    }
}
