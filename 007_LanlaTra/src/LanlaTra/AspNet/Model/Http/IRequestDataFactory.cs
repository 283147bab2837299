using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.AspNet.Model.Http
{
    /// <summary>
    /// Builds the agent's view of an ASP.NET request, and its protect context.
    /// </summary>
    public interface IRequestDataFactory
    {
        RequestData Create(RequestWrapper request);
        IProtectContext CreateProtectContext(RequestWrapper httpRequest);
    }
}
