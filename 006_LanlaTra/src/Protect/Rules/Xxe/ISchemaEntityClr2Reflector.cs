namespace LanlaTra.Protect.Rules.Xxe
{
    public interface ISchemaEntityClr2Reflector
    {
        EntityWrapper GetEntity(object schemaEntity);
    }
}
