/*
 * Value source that answers key lookups through TryGetValue, reporting whether found.
 */
namespace DalteNo.Configurations.Internals.ValueSources
{
    public interface IFileConfigValueSource : IValueSource
    {
        bool TryGetValue(string key, out string value);
    }
}
