/*
 * Wrapper that exposes just the Name of an assembly name.
 */
namespace DalteNo.Wrappers
{
    public interface IAssemblyNameWrap
    {
        string Name { get; }
    }
}
