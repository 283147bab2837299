using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    public interface ISetCookieRule
    {
        IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header);
        string Name { get; }
        bool Enabled { get; }
    }
}
