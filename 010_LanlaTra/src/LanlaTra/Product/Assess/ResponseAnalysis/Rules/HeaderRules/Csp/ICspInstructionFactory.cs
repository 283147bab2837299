
namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    public interface ICspInstructionFactory
    {
        CspInstruction Create(string content);
    }
}
