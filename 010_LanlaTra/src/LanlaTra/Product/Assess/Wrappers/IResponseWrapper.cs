/*
 * Abstracts adding response headers; NetCoreResponseWrapper implements it for ASP.NET Core.
 */
namespace LanlaTra.Product.Assess.Wrappers
{
    public interface IResponseWrapper
    {
        void AddHeader(string name, string value);
    }
}
