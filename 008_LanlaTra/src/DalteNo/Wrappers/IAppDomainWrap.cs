/*
 * Wrapper over an application domain that lists its assemblies as wrappers.
 */
namespace DalteNo.Wrappers
{
    public interface IAppDomainWrap
    {
        IAssemblyWrap[] GetAssemblies();
    }
}
