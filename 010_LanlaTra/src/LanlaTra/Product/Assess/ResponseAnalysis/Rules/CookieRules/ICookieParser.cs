using System.Collections.Generic;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    public interface ICookieParser
    {
        IEnumerable<SetCookieHeader> ParseSetCookieHeaders(ResponseDefinition response);
    }
}
