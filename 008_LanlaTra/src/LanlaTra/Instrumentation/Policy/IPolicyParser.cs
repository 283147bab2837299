/*
 * Parses policy XML text into a SigRulesPolicy object.
 */
namespace LanlaTra.Instrumentation.Policy
{
    public interface IPolicyParser
    {
        SigRulesPolicy Parse(string policyXml);
    }
}
