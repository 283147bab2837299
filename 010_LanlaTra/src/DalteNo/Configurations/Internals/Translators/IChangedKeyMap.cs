/*
 * Maps configuration keys between current and old names, in both directions.
 */
namespace DalteNo.Configurations.Internals.Translators
{
    public interface IChangedKeyMap
    {
        bool TryGetMovedKey(string name, out string oldName);
        bool TryGetOldKey(string oldName, out string name);
    }
}
