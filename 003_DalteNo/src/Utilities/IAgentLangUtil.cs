/*
 * Returns the language of the agent as a single string value.
 */
namespace DalteNo.Utilities
{
	public interface IAgentLangUtil
	{
		string GetAgentLanguage();
	}
}
