/*
 * Analysis state: a settable analysis flag and request, plus read-only request activity, response
 * state, and assess and protect contexts.
 */
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra
{
    public interface IThreadData
    {
        bool ShouldThreadBeAnalyzed { get; set; }

        RequestData Request { get; set; }

        RequestActivity RequestActivity { get; }

        ResponseState ResponseState { get; }

        IAssessContext AssessContext { get; }

        IProtectContext ProtectContext { get; }
    }
}
