using LanlaTra.Product.Protect.Rules.Xxe;
namespace LanlaTra.Protect.Rules.Xxe
{
    public interface ISchemaEntityClr2Reflector
    {
        EntityWrapper GetEntity(object schemaEntity);
    }
}
