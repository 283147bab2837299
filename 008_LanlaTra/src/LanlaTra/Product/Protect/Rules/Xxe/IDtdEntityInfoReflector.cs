/*
 * Turns an untyped DTD entity info object into an EntityWrapper.
 */
namespace LanlaTra.Product.Protect.Rules.Xxe
{
    public interface IDtdEntityInfoReflector
    {
        EntityWrapper GetEntity(object dtdEntityInfo);
    }
}
