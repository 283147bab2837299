/*
 * Value source for override files, with the same TryGetValue lookup shape.
 */
namespace DalteNo.Configurations.Internals.ValueSources
{
    public interface IOverrideFileValueSource : IValueSource
    {
        bool TryGetValue(string key, out string value);
    }
}
