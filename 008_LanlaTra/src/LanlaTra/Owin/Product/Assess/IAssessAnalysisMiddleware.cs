/*
 * Declares an assess analysis step that sits in a chain of NextAnalysisDelegate calls.
 */
using System.Threading.Tasks;
using LanlaTra.Model;
using LanlaTra.Owin.Framework;
using Microsoft.Owin;
using System.Collections.Generic;

namespace LanlaTra.Owin.Product.Assess
{
    public interface IAssessAnalysisMiddleware
    {
        /// <summary>
        /// The parameters after next match NextAnalysisDelegate, so they can be forwarded to next
        /// unchanged.
        /// </summary>
        Task Process(
            NextAnalysisDelegate next,
            IOwinContext context,
            ResponseCaptureDecision responseCaptureDecision,
            System.Func<IDictionary<string, object>, Task> app);
    }
}
