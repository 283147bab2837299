using LanlaTra.Instrumentation;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Product.Assess
{
    /// <summary>
    /// This interface is responsible for creating an <see cref="HttpContext"/>
    /// dataflow source for the ASP.NET Core framework instrumentation.
    /// </summary>
    public interface ISourceProcessor
    {
        /// <summary>
        /// Adds all the dataflow sources from the current <see cref="HttpRequest"/>
        /// </summary>
        void AddSources(
            HttpRequest httpRequest
        );

        /// <summary>
        /// Adds one source under ruleName to the dataflow context, which is updated in place.
        /// </summary>
        void AddSource(
            string ruleName,
            ref DataflowContext context,
            object source
        );
    }
}
