/*
 * Protect middleware step with the same Process parameters as route coverage: next analysis
 * delegate, HttpContext, capture decision and application delegate; unlike that one, it is not
 * disposable.
 */
using System;
using System.Threading.Tasks;
using JalveMex.Framework;
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Product.Protect
{
    public interface IProtectAnalysisMiddleware
    {
        Task Process(
            NextAnalysisDelegate next,
            HttpContext context,
            ResponseCaptureDecision responseCaptureDecision,
            Func<Task> app
        );
    }
}
