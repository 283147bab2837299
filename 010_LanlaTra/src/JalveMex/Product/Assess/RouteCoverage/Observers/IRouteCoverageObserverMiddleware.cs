/*
 * Disposable middleware step for route coverage, where Process receives the next analysis
 * delegate, the HttpContext, the response capture decision and the application delegate as a
 * Func<Task>.
 */
using System;
using System.Threading.Tasks;
using JalveMex.Framework;
using LanlaTra.Model;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Product.Assess.RouteCoverage.Observers
{
    public interface IRouteCoverageObserverMiddleware : IDisposable
    {
        Task Process(
            NextAnalysisDelegate next,
            HttpContext context,
            ResponseCaptureDecision responseCaptureDecision,
            Func<Task> app
        );
    }
}
