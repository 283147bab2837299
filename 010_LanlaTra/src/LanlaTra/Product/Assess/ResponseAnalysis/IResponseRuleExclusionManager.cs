
namespace LanlaTra.Product.Assess.ResponseAnalysis
{
    public interface IResponseRuleExclusionManager
    {
        bool IsExcluded(string ruleId);
    }
}
