/*
 * Method wrapper exposing its name and its wrapped declaring type.
 */
namespace DalteNo.Wrappers
{
    public interface IMethodInfoWrap
    {
        string Name { get; }

        ITypeWrap DeclaringType { get; }
    }
}
