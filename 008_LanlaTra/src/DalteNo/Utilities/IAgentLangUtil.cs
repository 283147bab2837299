/*
 * Supplies the agent language string and a User-Agent product name.
 */
namespace DalteNo.Utilities
{
    public interface IAgentLangUtil
    {
        string GetAgentLanguage();

        string GetUserAgentProductName();
    }
}
