
namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    public interface ICspSettingValueFinder
    {
        string Find(string content, string settingName);
    }
}
