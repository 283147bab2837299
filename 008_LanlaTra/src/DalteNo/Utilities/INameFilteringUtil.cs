
/*
 * Checks a name, returning passed, denylisted, or not in the allowlist.
 */
namespace DalteNo.Utilities
{
    public interface INameFilteringUtil
    {
        NameFilteringResult CheckName(string name);
    }

    public enum NameFilteringResult
    {
        Passed,
        Denylisted,
        NotInAllowlist
    }
}
