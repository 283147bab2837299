/*
 * Defines the continuation passed as next between analysis middleware, carrying context, capture
 * decision and application function.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LanlaTra.Model;
using Microsoft.Owin;

namespace LanlaTra.Owin.Framework
{
    public delegate Task NextAnalysisDelegate(
        IOwinContext context,
        ResponseCaptureDecision responseCaptureDecision,
        System.Func<IDictionary<string, object>, Task> app);
}
