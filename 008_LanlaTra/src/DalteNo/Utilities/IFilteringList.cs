/*
 * Contract for testing text against a list, with case matching off by default.
 */
namespace DalteNo.Utilities
{
    public interface IFilteringList
    {
        bool ContainsMatch(string text, bool matchCase = false);
    }
}
