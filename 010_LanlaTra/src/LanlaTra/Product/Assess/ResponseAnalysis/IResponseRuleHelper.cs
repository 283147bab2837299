using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis
{
    public interface IResponseRuleHelper
    {
        bool IsFileTypeSafeAgainstParamPollAndClickjacking(ResponseDefinition response);
    }
}
