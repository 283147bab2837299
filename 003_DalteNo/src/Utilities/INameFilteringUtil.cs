/*
 * Checks one name against blacklist and whitelist filtering and returns a NameFilteringResult.
 */
namespace DalteNo.Utilities
{
	public interface INameFilteringUtil
	{
		NameFilteringResult CheckName(string name);
	}
}
