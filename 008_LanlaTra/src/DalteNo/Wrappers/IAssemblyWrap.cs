/*
 * Assembly wrapper exposing the full name, a name wrapper and its types as wrappers.
 */
namespace DalteNo.Wrappers
{
    public interface IAssemblyWrap
    {
        public string FullName { get; }

        IAssemblyNameWrap GetName();

        ITypeWrap[] GetTypes();
    }
}
