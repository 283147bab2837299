using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    public interface ICookieAnalyzer
    {
        IEnumerable<FindingSensors> Analyze(ResponseDefinition response);
    }
}
