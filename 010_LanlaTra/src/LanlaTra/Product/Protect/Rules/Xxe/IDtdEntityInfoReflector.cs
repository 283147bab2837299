/*
 * Wraps a reflected DTD entity info object as an entity wrapper.
 */
namespace LanlaTra.Product.Protect.Rules.Xxe
{
    public interface IDtdEntityInfoReflector
    {
        EntityWrapper GetEntity(object dtdEntityInfo);
    }
}
