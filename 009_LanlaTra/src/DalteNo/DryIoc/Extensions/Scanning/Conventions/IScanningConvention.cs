/*
 * Convention applied to a TypeSet together with a ServiceFactorySet during scanning.
 */
namespace DalteNo.DryIoc.Extensions.Scanning.Conventions
{
    public interface IScanningConvention
    {
        void Apply(TypeSet typeSet, ServiceFactorySet serviceFactorySet);
    }
}
