/*
 * Contract returning the policy content as a single string.
 */
namespace LanlaTra.Instrumentation.Policy
{
    public interface IPolicyResourceHelper
    {
        string GetPolicyContent();
    }
}
