/*
 * Decides from the type name, the deserializer name and per-thread data whether a deserialization
 * is excluded.
 */
namespace LanlaTra.Product.Protect.Rules.Deserialization
{
    public interface IContextExclusion
    {
        bool IsExcluded(string typeName, string deserializerName, IThreadDataContainer threadDataContainer);
    }
}
