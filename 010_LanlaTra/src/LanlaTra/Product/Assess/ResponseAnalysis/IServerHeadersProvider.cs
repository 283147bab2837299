using System.Collections.Generic;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis
{
    public interface IServerHeadersProvider
    {
        List<TelrarioHttpHeader> GetServerHeaders();
    }
}
